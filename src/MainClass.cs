/*
 * Command-line tool that joins a message split across several .eml files in one directory back
 * into a single message. Main parses the arguments, LoadMessages reads every .eml in the
 * directory, Reassemble merges them and disposes the fragments, and Save writes the result; with
 * /e the attachments are then written beside it. The static dryRun flag is set during argument
 * parsing and read later by Save and Main, so parsing must finish first. A dry run still loads and
 * reassembles, which tests whether joining works without writing anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Smdn.Formats;
using Smdn.Formats.Mime;
using Smdn.IO;

namespace Smdn.Applications.MailReassembler {
  class MainClass {
    /// <summary>
    /// Only set by /n; it must be final before Save runs, because Save uses it for both its
    /// messages and whether it writes.
    /// </summary>
    private static bool dryRun = false;

    public static void Main (string[] args)
    {
      // Several existing directories in the arguments leave the last one; arguments that are
      // neither options nor directories are ignored.
      var directory = (string)null;
      var basePath = (string)null;
      var extract = false;

      for (var i = 0; i < args.Length; i++) {
        switch (args[i]) {
          case "/f":
            // Usage ends the process, so a trailing /f never reaches args[++i].
            if (args.Length <= i + 1)
              Usage("/f の後に保存するファイル名を指定してください。");

            basePath = args[++i];
            break;
          case "/?":
          case "/help":
          case "-h":
          case "--help":
            Usage();
            break;
          case "/e":
            extract = true;
            break;
          case "/n":
            dryRun = true;
            break;
          default:
            if (Directory.Exists(args[i])) {
              directory = args[i];
            }
            break;
        }
      }

      if (directory == null) {
        Usage("結合したい分割メールが保存されているディレクトリを指定してください。");
        return;
      }

      var message = Reassemble(LoadMessages(directory));

      Save(message, directory, basePath);

      if (!dryRun) {
        if (extract) {
          // This runs whether or not Save actually wrote the file, for example after a declined
          // overwrite.
          ExtractAttachedFile(message, directory);
        }
      }
    }

    /// <summary>
    /// Every call terminates the process: exit code 0 for a plain help request, 1 when an error
    /// message is given.
    /// </summary>
    private static void Usage(string format = null, params object[] args)
    {
      var exitCode = 0;

      Console.WriteLine("使い方: {0} [オプション] ディレクトリ",
                        Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().CodeBase));
      Console.WriteLine();
      Console.WriteLine("指定されたディレクトリにある分割メール(emlファイル)を結合して保存します。");
      Console.WriteLine();
      Console.WriteLine("オプション:");
      Console.WriteLine("  /f ファイル名 : 結合したメールを保存する際のファイル名を指定します。");
      Console.WriteLine("                 省略した場合は、メールの件名もしくはMessage-IDが使われます。");
      Console.WriteLine("  /e           : 結合したメールにファイルが添付されている場合、添付ファイルを");
      Console.WriteLine("                 ディレクトリに保存します。");
      Console.WriteLine("  /n           : 結合できるかテストを行い、結合したメールの保存は行いません。");
      Console.WriteLine("  /?, /help    : 使い方を表示します。");
      Console.WriteLine();

      if (format != null) {
        Console.Error.WriteLine(format, args);
        exitCode = 1;
      }

      Environment.Exit(exitCode);
    }

    private static IEnumerable<IMimeMessage> LoadMessages(string directory)
    {
      Console.WriteLine("ディレクトリ '{0}' を検索しています ...", directory);

      try {
        return Directory
        .GetFiles(directory, "*.eml")
        .Select(Load)
        .ToArray()
        ;
      }
      catch (EncodingNotSupportedException ex) {
        throw new ApplicationException(
          String.Format("デコードできない文字コード '{0}' が使われています。", ex.EncodingName), ex
        );
      }
    }

    private static IMimeMessage Load(string path)
    {
      Console.WriteLine("'{0}' を読み込んでいます ...", Path.GetFileName(path));
      return MimeMessage.Load(path);
    }

    private static MimeMessage Reassemble(IEnumerable<IMimeMessage> messages)
    {
      Console.WriteLine("メールを結合しています ...");

      try {
        // An ArgumentException from the join is reported as a missing fragment.
        return MimeMessage.ReassembleFragmentedMessage(messages);
      }
      catch (ArgumentException ex) {
        throw new ApplicationException("結合に必要なメールが欠けています。", ex);
      }
      finally {
        // Every source message is disposed here, whether or not the join succeeded.
        foreach (var message in messages) {
          var disposable = message as IDisposable;

          if (disposable != null)
            disposable.Dispose();
        }
      }
    }

    private static void Save(MimeMessage message, string directory, string path)
    {
      if (!dryRun) {
        Console.WriteLine("結合したメールを保存しています ...");
      }

      // 保存ファイル名の決定
      if (path == null) {
        var baseName = (string)null;

        if (message.Headers.Contains("Subject")) {
          baseName = message.Headers["Subject"].Value;
        }
        else if (message.Headers.Contains("Message-ID")) {
          baseName = message.Headers["Message-ID"].Value;
        }
        else {
          baseName = string.Empty;
        }

        // A subject made only of invalid characters ends up empty here and falls back to
        // "reassembled.eml".
        baseName = PathUtils.RemoveInvalidFileNameChars(baseName);

        if (baseName.Length == 0)
          baseName = "reassembled";

        // Without /f the file goes into the source directory; a later run loads it too, but passes
        // it over as it is no fragment.
        path = Path.Combine(directory, baseName + ".eml");
      }

      if (dryRun) {
        // ファイル書き込みを行わない
        Console.WriteLine("結合したメールは '{0}' に保存されます。", path);
      }
      else {
        // A /f path is used as given, so a relative name resolves against the current directory,
        // not the mail directory.
        if (File.Exists(path)) {
          Console.Write("ファイル '{0}' が既に存在します。　上書きしますか? (y/N) ", path);

          var overwrite = Console.ReadLine();

          // Only an answer starting with y or Y overwrites; end of input (null) counts as no.
          if (overwrite == null || !overwrite.StartsWith("y", StringComparison.OrdinalIgnoreCase)) {
            Console.WriteLine("保存しませんでした。");
            return;
          }

          File.Delete(path);
        }

        message.Save(path);
        Console.WriteLine("結合したメールを '{0}' に保存しました。", path);
      }
    }

    private static void ExtractAttachedFile(MimeMessage message, string directory)
    {
      // メール添付のファイルを保存
      Console.WriteLine("添付されているファイルを保存しています ...");

      var mail = new Mail(message);
      var attached = mail.SaveAttachedFilesToDirectory(directory);

      // Files are saved into the source directory; the list is printed only when at least one was
      // written.
      if (0 < attached.Length) {
        Console.WriteLine("以下の添付ファイルを保存しました。");

        foreach (var file in attached) {
          Console.WriteLine("  {0}", file.FullName);
        }
      }
    }
  }
}
