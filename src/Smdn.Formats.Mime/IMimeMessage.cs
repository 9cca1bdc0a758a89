/*
 * Member-less marker type; ReassembleFragmentedMessage takes sequences of it and keeps only the
 * MimeMessage instances.
 */
namespace Smdn.Formats.Mime {
  public interface IMimeMessage {
  }
}
