using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// The notes of an item, as stored in the ItemNotes node of its memo XML:
	/// &lt;ItemNotes&gt;&lt;Note&gt;...&lt;/Note&gt;...&lt;/ItemNotes&gt;.
	/// </summary>
	[XmlRoot("ItemNotes")]
	public class ItemNotes
	{
		[XmlElement("Note")]
		public Note[] Notes { get; set; }

		/// <summary>The notes read from their XML (an ItemNotes element).</summary>
		public static ItemNotes FromXml(string sXml)
		{
			using (StringReader reader = new StringReader(sXml))
			{
				return (ItemNotes)new XmlSerializer(typeof(ItemNotes)).Deserialize(reader);
			}
		}

		/// <summary>The XML of the notes: an ItemNotes element without XML declaration.</summary>
		public string ToXml()
		{
			StringBuilder sbXml = new StringBuilder();
			XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
			ns.Add(string.Empty, string.Empty);
			using (XmlWriter writer = XmlWriter.Create(sbXml, new XmlWriterSettings { OmitXmlDeclaration = true }))
			{
				new XmlSerializer(typeof(ItemNotes)).Serialize(writer, this, ns);
			}
			return sbXml.ToString();
		}
	}
}
