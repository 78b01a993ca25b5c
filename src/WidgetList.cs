/*
 * Holds a widget list as an XML document with an rsp root and a list element. It either starts
 * empty or is loaded from path\widgetlist.xml. Add appends a widget element built from a zip's
 * config.xml, and UpdateIP rewrites the host in every download URL. All changes stay in memory
 * until Save writes the document back to the same file.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace WidgetListCreator
{
    class WidgetList
    {
        public const string WIDGETNAME = "widgetlist.xml";
        public const string WIDGETDIR = "Widget";

        private string path;
        private string ip;

        private string fileName;

        private XDocument xDoc;

        public WidgetList(string path, string ip,bool create)
        {
            fileName = path + "\\" + WIDGETNAME;
            this.ip = ip;
            this.path = path;
            // This is a non-short-circuit OR: a fresh document is used when create is set or the
            // file is missing.
            if (create  | !File.Exists(fileName) )
            {
                xDoc = XDocument.Parse("<?xml version=\"1.0\" encoding=\"utf-8\"?><rsp stat=\"ok\"><list></list></rsp>");
            }
            else
            {
                xDoc = XDocument.Load(fileName);
            }
        }

        internal void Save()
        {
            xDoc.Save(fileName);
        }
        internal void Add(string path, string fileName)
        {
            // The id is the name up to the first '.' or '_', so "clock_v2.zip" gives "clock".
            // Names from the *.zip search always contain a dot.
            string id = fileName.Substring(0,fileName.IndexOfAny(new char[]{'.','_'}));
            FileStream fs  = File.OpenRead(path + "\\" + fileName);
            using (var zip = new ZipFile(fs))
            {
                var configEntry = zip.GetEntry("config.xml");
                XDocument config = XDocument.Load(zip.GetInputStream(configEntry));

                XElement widget = new XElement("widget", new XAttribute("id", id),
                    new XElement("title",(string) config.Element("widget").Element("widgetname")),
                    new XElement("compression",new XAttribute("size",fs.Length),new XAttribute("type","zip")),
                    new XElement("description",(string) config.Element("widget").Element("description")),
                    new XElement("download","http://" + ip + "/" + WIDGETDIR + "/" + fileName)
                );
                zip.Close();

                xDoc.Element("rsp").Element("list").Add(widget);
            }
        }

        internal void UpdateIP()
        {
            foreach(var download in xDoc.Descendants("download"))
            {
                string[] url=download.Value.Split(new char[] { '/' });
                url[2] = ip;
                download.Value = String.Join("/",url);
            }
        }
    }
}
