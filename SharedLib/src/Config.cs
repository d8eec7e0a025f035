/*
 * Reads and writes settings stored as key and value attributes on the children of the config root
 * in config.xml, beside the entry assembly. getConfig builds a dictionary and fills in ws and
 * ws-test defaults, and checkValidity tests the center entry. saveConfig rewrites the values of
 * entries the file already has.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace SharedLib
{
    public class Config
    {
        public static Dictionary<string, string> getConfig()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\config.xml");

            Dictionary<string, string> retVal = new Dictionary<string, string>();

            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/config").ChildNodes)
            {
                string key = node.Attributes["key"].InnerText;
                string val = node.Attributes["value"].InnerText;
                // Indexer assignment means a repeated key keeps its last value instead of
                // throwing.
                retVal[key] = val;
            }

            // Defaults apply only when the file lacks the key, and saveConfig never writes them
            // back.
            if (!retVal.ContainsKey("ws"))
            {
                retVal["ws"] = "wss://ws.service.example/ws/";
            }
            if (!retVal.ContainsKey("ws-test"))
            {
                retVal["ws-test"] = "wss://ws-testing.service.example/ws/";
            }

            return retVal;
        }

        public static Boolean checkValidity(Dictionary<string, string> currentConfig)
        {
            // A missing center key throws KeyNotFoundException, and a whitespace-only value counts
            // as invalid.
            Boolean isValid = currentConfig["center"].Trim() != "";
            return isValid;
        }

        public static Boolean saveConfig(Dictionary<string, string> values)
        {

            XmlDocument doc = new XmlDocument();
            doc.Load(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\config.xml");

            // Keys in values with no matching node are ignored, so nothing is added to the file.
            foreach (XmlNode node in doc.DocumentElement.SelectSingleNode("/config").ChildNodes)
            {
                foreach (KeyValuePair<string, string> entry in values)
                {
                    string key = node.Attributes["key"].InnerText;
                    if (entry.Key == key)
                        node.Attributes["value"].InnerText = entry.Value;
                }
            }

            // Only the save is guarded; a load failure above propagates as an exception.
            try
            {
                doc.Save(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + @"\config.xml");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
