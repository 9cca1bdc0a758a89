/*
 * Reports a charset name that .NET cannot resolve, keeping the name and the failed lookup as the
 * inner exception.
 */
using System;

namespace Smdn.Formats {
  public class EncodingNotSupportedException : NotSupportedException {
    public string EncodingName { get; private set; }

    public EncodingNotSupportedException(string encodingName, Exception innerException)
      : base(String.Format("encoding '{0}' is not supported", encodingName), innerException)
    {
      EncodingName = encodingName;
    }
  }
}
