using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using System.Reflection;
using System.Xml;

namespace OpenExcelNS
{
	/// <summary>
	/// An OpenXmlPartWriter that can also write raw XML.
	/// </summary>
	public class OpenXmlPartWriterWithRaw : OpenXmlPartWriter
	{
		/// <summary>
		/// Reads the base class's private writer field by name; GetValue fails if no field with
		/// this name exists.
		/// </summary>
		private static FieldInfo WriterFieldInfo = typeof(OpenXmlPartWriter).GetField("_xmlWriter", BindingFlags.NonPublic | BindingFlags.Instance);

		protected XmlWriter _writer;

		/// <summary>
		/// Creates a writer.
		/// </summary>
		public OpenXmlPartWriterWithRaw(OpenXmlPart part) : base(part)
		{
			_writer = (XmlWriter)WriterFieldInfo.GetValue(this); 
		}

		/// <summary>
		/// Adds the raw string to the output XML.
		/// </summary>
		public void WriteRaw(string xml)
		{
			_writer.WriteRaw(xml);
		}

	}
}
