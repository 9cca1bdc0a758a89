/*
 * Loads message files with MimeKit, first checking that every encoded-word charset in the headers
 * resolves to a .NET encoding. It also joins message/partial fragments into one message ordered by
 * fragment number, and saves or disposes the result. The constructor is private, so Load and
 * ReassembleFragmentedMessage are the only ways to get an instance. The wrapper owns the MimeKit
 * message, and Dispose releases it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit;

namespace Smdn.Formats.Mime {
  public class MimeMessage : IMimeMessage, IDisposable {
    /// <summary>
    /// Group 1 is the charset of an encoded word and stops before a '*' language suffix, so
    /// "=?ISO-2022-JP?B?" gives ISO-2022-JP.
    /// </summary>
    private static readonly Regex encodedWordCharset = new Regex(@"=\?([^?*]+)[^?]*\?[BbQq]\?");

    static MimeMessage()
    {
      // ISO-2022-JP, Shift_JIS and EUC-JP are decodable only through the code page encodings.
      Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    internal MimeKit.MimeMessage Message { get; private set; }

    public MimeHeaderCollection Headers { get; private set; }

    private MimeMessage(MimeKit.MimeMessage message)
    {
      Message = message;
      Headers = new MimeHeaderCollection(message.Headers);
    }

    public static MimeMessage Load(string path)
    {
      var message = MimeKit.MimeMessage.Load(path);

      foreach (var header in message.Headers) {
        foreach (Match match in encodedWordCharset.Matches(Encoding.ASCII.GetString(header.RawValue))) {
          try {
            // Called only for the ArgumentException it throws on an unknown name, so an
            // undecodable charset fails at load rather than later.
            Encoding.GetEncoding(match.Groups[1].Value);
          }
          catch (ArgumentException ex) {
            // The caller never receives this message, so it is released before throwing.
            message.Dispose();
            throw new EncodingNotSupportedException(match.Groups[1].Value, ex);
          }
        }
      }

      return new MimeMessage(message);
    }

    /// <summary>
    /// Sorting makes the order of input irrelevant, and the lowest-numbered fragment is also passed
    /// as Join's message argument.
    /// </summary>
    public static MimeMessage ReassembleFragmentedMessage(IEnumerable<IMimeMessage> messages)
    {
      // Messages that are no message/partial fragment, such as a mail saved by an earlier run, are passed over.
      var fragments = messages
        .OfType<MimeMessage>()
        .Select(message => message.Message)
        .Where(message => message.Body is MessagePartial)
        .OrderBy(message => ((MessagePartial)message.Body).Number)
        .ToArray();

      if (fragments.Length == 0)
        throw new ArgumentException("no message/partial fragment is given", "messages");

      // Join throws ArgumentException when a fragment is missing.
      return new MimeMessage(MessagePartial.Join(fragments[0], fragments.Select(message => (MessagePartial)message.Body)));
    }

    public void Save(string path)
    {
      Message.WriteTo(path);
    }

    public void Dispose()
    {
      Message.Dispose();
    }
  }
}
