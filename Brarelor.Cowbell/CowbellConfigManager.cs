using System;
using System.IO;
using System.Xml;

namespace Brarelor.Cowbell
{
    /// <summary>
    /// Simple configuration manager used to store plugin settings.
    /// </summary>
    public class CowbellConfigManager
    {
        string PluginID = "";
        string DataDir = "";
        System.Xml.XmlDocument xd = null;
        System.Xml.XmlNode xn = null;

        /// <summary>
        /// Binds the configuration manager to a settings file
        /// indicated by PluginID in DataDir.
        /// </summary>
        /// <param name="PluginID"></param>
        /// <param name="DataDir"></param>
        public CowbellConfigManager(string PluginID, string DataDir)
        {
            this.PluginID = PluginID;
            this.DataDir = DataDir;
            if (!File.Exists(Path.Combine(DataDir, PluginID + ".config.xml")))
            {
                File.WriteAllText(Path.Combine(DataDir, PluginID + ".config.xml"), "<cowbellConfig>\r\n</cowbellConfig>");
            }
            xd = new System.Xml.XmlDocument();
            xd.XmlResolver = null;
            xd.Load(Path.Combine(DataDir, PluginID + ".config.xml"));
            xn = xd.SelectSingleNode("//cowbellConfig");
        }

        /// <summary>
        /// Retrieves a configuration value for a setting from a given channel.
        /// </summary>
        /// <param name="SettingName"></param>
        /// <param name="Channel"></param>
        /// <returns>String.Empty if the setting doesn't exist</returns>
        public string GetValue(string SettingName, string Channel)
        {
            string global = string.Empty;
            foreach (System.Xml.XmlNode xn1 in xn.ChildNodes)
            {
                if (xn1.Attributes["name"].Value == SettingName)
                {
                    if (xn1.Attributes["channel"].Value == Channel)
                    {
                        return xn1.Attributes["value"].Value;
                    }
                    if (xn1.Attributes["channel"].Value == "")
                    {
                        global = xn1.Attributes["value"].Value;
                    }
                }
            }
            return global;
        }

        /// <summary>
        /// Retrieves a configuration value for a setting from no 
        /// particular channel
        /// </summary>
        /// <param name="SettingName"></param>
        /// <returns></returns>
        public string GetValue(string SettingName)
        {
            return GetValue(SettingName, "");
        }

        /// <summary>
        /// Sets a configuration value for a setting in a given channel.
        /// </summary>
        /// <param name="SettingName"></param>
        /// <param name="Value"></param>
        /// <param name="Channel"></param>
        public void SetValue(string SettingName, string Value, string Channel)
        {
            foreach (System.Xml.XmlNode xn1 in xn.ChildNodes)
            {
                if (xn1.Attributes["name"].Value == SettingName && xn1.Attributes["channel"].Value == Channel)
                {
                    xn1.Attributes["value"].Value = Value;
                    xd.Save(Path.Combine(DataDir, PluginID + ".config.xml"));
                    return;
                }
            }

            System.Xml.XmlNode sett = xd.CreateNode(System.Xml.XmlNodeType.Element, "setting", "");
            System.Xml.XmlAttribute chanatt = xd.CreateAttribute("channel");
            chanatt.Value = Channel;
            System.Xml.XmlAttribute nameatt = xd.CreateAttribute("name");
            nameatt.Value = SettingName;
            System.Xml.XmlAttribute valueatt = xd.CreateAttribute("value");
            valueatt.Value = Value;
            sett.Attributes.Append(nameatt);
            sett.Attributes.Append(valueatt);
            sett.Attributes.Append(chanatt);
            xn.AppendChild(sett);
            xd.Save(Path.Combine(DataDir, PluginID + ".config.xml"));
        }

        /// <summary>
        /// Sets a setting for the given channel independent of 
        /// any particular channel.
        /// </summary>
        /// <param name="SettingName"></param>
        /// <param name="Value"></param>
        public void SetValue(string SettingName, string Value)
        {
            SetValue(SettingName, Value, "");
        }

    }
}
