/*
 * End-to-end tests that split a sample multipart mail into message/partial files in a fresh
 * temporary directory. Each test runs MailReassembler.dll through dotnet with piped standard input
 * and checks the exit code, console text and files left behind. Together they cover joining,
 * answering the replace prompt, explicit output with attachment extraction, dry runs, usage and
 * error messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Smdn.Applications.MailReassembler.Tests {
  public class MailReassemblerTests {
    // ISO-2022-JP for "テスト/メール"; the '/' can't stand in a file name.
    private const string EncodedSubject = "=?ISO-2022-JP?B?GyRCJUYlOSVIGyhCLxskQiVhITwlaxsoQg==?=";
    /// <summary>
    /// Holds every byte value once, so comparing the extracted attachment catches any byte the
    /// base64 round trip alters.
    /// </summary>
    private static readonly byte[] attachment = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();

    /// <summary>
    /// The caller supplies the subject line, and passing an empty string yields a mail with no
    /// Subject, which the dry-run test expects to be named after its Message-ID.
    /// </summary>
    private static string Inner(string subjectHeader)
    {
      return "From: inner@example.com\r\n" + subjectHeader + "Message-ID: <whole@example.com>\r\n" +
        "MIME-Version: 1.0\r\nContent-Type: multipart/mixed; boundary=\"BB\"\r\n\r\n" +
        "--BB\r\nContent-Type: text/plain\r\n\r\nThe body of the whole mail.\r\n" +
        "--BB\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=\"data.bin\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(attachment) + "\r\n--BB--\r\n";
    }

    // Splits the mail into three fragments and writes those whose number is given, in that order,
    // as z.eml, y.eml, ..., so that neither the file names nor the writing order follow the numbers.
    private static string WriteFragments(string inner, params int[] numbers)
    {
      var directory = Directory.CreateTempSubdirectory().FullName;
      // Adding one makes three pieces cover all of the text: for 301 characters the size is 101,
      // giving pieces of 101, 101 and 99, with Math.Min trimming the last.
      var size = inner.Length / 3 + 1;

      for (var i = 0; i < numbers.Length; i++) {
        var number = numbers[i];
        // The first file written is z.eml, the second y.eml, and so on.
        File.WriteAllText(Path.Combine(directory, String.Format("{0}.eml", (char)('z' - i))),
          String.Format("From: outer{0}@example.com\r\nSubject: part {0}\r\nMIME-Version: 1.0\r\n" +
                        "Content-Type: message/partial; id=\"id@example.com\"; number={0}; total=3\r\n\r\n{1}",
                        number, inner.Substring((number - 1) * size, Math.Min(size, inner.Length - (number - 1) * size))));
      }

      return directory;
    }

    private static (int ExitCode, string Output, string Error) Run(string input, params string[] args)
    {
      var info = new ProcessStartInfo("dotnet") {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
        RedirectStandardError = true,
        StandardOutputEncoding = Encoding.UTF8,
        StandardErrorEncoding = Encoding.UTF8,
      };

      info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MailReassembler.dll"));

      foreach (var arg in args) {
        info.ArgumentList.Add(arg);
      }

      using (var process = Process.Start(info)) {
        process.StandardInput.Write(input);
        // Closing standard input after writing the answer lets the program see end of input once
        // that answer is used up.
        process.StandardInput.Close();

        // Standard error is read asynchronously while standard output is read to the end, so a
        // full error pipe cannot stall the child while the test waits on output.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();

        process.WaitForExit();

        return (process.ExitCode, output, error.Result);
      }
    }

    [Fact]
    public void JoinsFragmentsAndAsksBeforeReplacing()
    {
      var directory = WriteFragments(Inner("Subject: " + EncodedSubject + "\r\n"), 2, 1, 3);
      // The expected name is the decoded subject with the '/' removed.
      var saved = Path.Combine(directory, "テストメール.eml");

      Assert.Equal(0, Run("", directory).ExitCode);

      var mail = File.ReadAllText(saved);

      Assert.Contains("The body of the whole mail.", mail);
      Assert.Contains("From: outer1@example.com", mail);
      // Headers are expected from fragment 1's outer header, not from the inner mail.
      Assert.DoesNotContain("inner@example.com", mail);

      var old = "Subject: old\r\n\r\nold\r\n";

      File.WriteAllText(saved, old);
      // Answering n to the replace prompt must leave the existing file untouched.
      Assert.Contains("保存しませんでした。", Run("n\n", directory).Output);
      Assert.Equal(old, File.ReadAllText(saved));

      Run("y\n", directory);
      Assert.Equal(mail, File.ReadAllText(saved));
    }

    [Fact]
    public void SavesToFileAndExtractsAttachments()
    {
      var directory = WriteFragments(Inner("Subject: " + EncodedSubject + "\r\n"), 1, 2, 3);
      var file = Path.Combine(directory, "out", "whole.eml");

      Directory.CreateDirectory(Path.GetDirectoryName(file));
      Run("", "/f", file, "/e", directory);

      Assert.Contains("The body of the whole mail.", File.ReadAllText(file));
      Assert.Equal(attachment, File.ReadAllBytes(Path.Combine(directory, "data.bin")));
      // Three fragments plus data.bin; whole.eml sits in the out subdirectory, which GetFiles does
      // not count.
      Assert.Equal(4, Directory.GetFiles(directory).Length);
    }

    [Fact]
    public void DryRunNamesMessageIdFileAndWritesNothing()
    {
      var directory = WriteFragments(Inner(""), 1, 2, 3);
      var result = Run("", "/n", "/e", directory);

      Assert.Equal(0, result.ExitCode);
      Assert.Contains(Path.Combine(directory, "<whole@example.com>.eml"), result.Output);
      // Still only the three fragments, so /n wrote neither the mail nor anything else.
      Assert.Equal(3, Directory.GetFiles(directory).Length);
    }

    [Fact]
    public void UsageEndsWithExitCode()
    {
      var help = Run("", "/?");

      Assert.Equal(0, help.ExitCode);
      Assert.Contains("使い方", help.Output);

      // /n without a directory is expected to fail with exit code 1.
      var missing = Run("", "/n");

      Assert.Equal(1, missing.ExitCode);
      Assert.Contains("ディレクトリを指定してください", missing.Error);
    }

    [Fact]
    public void ErrorsEndInOwnMessages()
    {
      // Fragment 2 is absent, so joining must fail.
      var result = Run("", WriteFragments(Inner(""), 1, 3));

      Assert.NotEqual(0, result.ExitCode);
      Assert.Contains("結合に必要なメールが欠けています。", result.Error);

      var directory = WriteFragments(Inner(""), 1, 2, 3);

      // a.eml is no fragment, yet its unknown charset is expected to fail the run, since Load
      // checks charsets before fragments are filtered.
      File.WriteAllText(Path.Combine(directory, "a.eml"), "Subject: =?x-unknown?B?YWJj?=\r\n\r\nbody\r\n");
      result = Run("", directory);

      Assert.NotEqual(0, result.ExitCode);
      Assert.Contains("デコードできない文字コード 'x-unknown' が使われています。", result.Error);
    }
  }
}
