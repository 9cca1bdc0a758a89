using MimeKit;

namespace Smdn.Formats.Mime {
  public class MimeHeaderCollection {
    private readonly HeaderList headers;

    internal MimeHeaderCollection(HeaderList headers)
    {
      this.headers = headers;
    }

    public bool Contains(string name)
    {
      return headers.Contains(name);
    }

    // The first header of that name; its Value is decoded from RFC 2047 encoded words.
    public Header this[string name] {
      get { return headers[headers.IndexOf(name)]; }
    }
  }
}
