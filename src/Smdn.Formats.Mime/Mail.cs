/*
 * Wraps a loaded message and decodes each body part that has a file name into a file in a given
 * directory, returning the files written.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MimeKit;

namespace Smdn.Formats.Mime {
  public class Mail {
    private readonly MimeMessage message;

    public Mail(MimeMessage message)
    {
      this.message = message;
    }

    public FileInfo[] SaveAttachedFilesToDirectory(string directory)
    {
      var files = new List<FileInfo>();

      foreach (var part in message.Message.BodyParts.OfType<MimePart>().Where(part => part.FileName != null)) {
        // GetFileName keeps only the last segment of the part's file name, and Create overwrites
        // any file already there.
        var file = new FileInfo(Path.Combine(directory, Path.GetFileName(part.FileName)));

        using (var stream = file.Create()) {
          part.Content.DecodeTo(stream);
        }

        files.Add(file);
      }

      return files.ToArray();
    }
  }
}
