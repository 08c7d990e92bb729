using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace Com.JalreNix.Util.INI
{
    /// <summary>
    /// An INI kept as XML: root &lt;INIXml&gt;, one element per section holding one element per key.
    /// Names are XML-encoded, so any section or key name survives the round trip.
    /// </summary>
    public class INIXml : IINI
    {
        public const string Root = "INIXml";

        public INIXml(string name = "") : base(name, true, '\0')
        {
        }

        public static INIXml CreateFromString(string xml, string name = "")
        {
            var ini = new INIXml(name);
            foreach (var section in XDocument.Parse(xml).Root.Elements())
            {
                var sname = XmlConvert.DecodeName(section.Name.LocalName);
                foreach (var key in section.Elements())
                    ini.SetString(sname, XmlConvert.DecodeName(key.Name.LocalName), key.Value);
            }
            return ini;
        }

        public override string ToString()
        {
            var root = new XElement(Root);
            foreach (var section in GetSections())
            {
                var sec = new XElement(XmlConvert.EncodeLocalName(section));
                foreach (var key in GetKeys(section))
                    sec.Add(new XElement(XmlConvert.EncodeLocalName(key), GetString(section, key, string.Empty)));
                root.Add(sec);
            }
            return root.ToString();
        }

        public void WriteToFile(string path)
        {
            File.WriteAllText(path, ToString());
        }
    }
}
