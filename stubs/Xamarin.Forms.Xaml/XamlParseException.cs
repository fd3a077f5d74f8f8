// Stand-in for Xamarin.Forms.Xaml.XamlParseException: thrown by the stand-in loader with the XAML file and line.
using System;

namespace Xamarin.Forms.Xaml
{
    public class XamlParseException : Exception
    {
        public XamlParseException(string message, string xamlFile, int lineNumber, int linePosition, Exception innerException = null)
            : base($"{xamlFile}({lineNumber},{linePosition}): {message}", innerException)
        {
            XamlFile = xamlFile;
            LineNumber = lineNumber;
            LinePosition = linePosition;
        }

        public string XamlFile { get; }
        public int LineNumber { get; }
        public int LinePosition { get; }
    }
}
