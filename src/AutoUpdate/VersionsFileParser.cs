/*
 * Reads a versions file and looks for the package element whose name equals the key and whose
 * Version attribute equals the requested version. From that package it collects each file entry
 * whose installed copy, resolved next to the application, is missing or has a different hash. The
 * result is read through FilesToUpdate after ParseFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using SharedCore.AutoUpdate;

namespace AutoUpdate
{
    /// <summary>
    /// Lists the files of one package in the versions file whose installed copy is missing or differs.
    /// </summary>
    internal class VersionsFileParser
    {
        #region PrivateMembers

        private String _sVersionsFile = "";
        private String _sApp = "";
        private String _sKey = "";

        /// <summary>
        /// ParseFiles appends to this list and never clears it, so calling it twice can list a file
        /// twice.
        /// </summary>
        private List<UpdateItem> _Files = new List<UpdateItem>();

        #endregion

        #region Constructor
        public VersionsFileParser(String sVersionsFile, String sApp, String sKey)
        {
            _sVersionsFile = sVersionsFile;
            _sApp = sApp;
            _sKey = sKey;
        }
        #endregion

        #region PublicProperties

        public List<UpdateItem> FilesToUpdate
        {
            get { return _Files; }
        }

        #endregion

        #region PublicMethods
        public void ParseFiles(String sNewVersion)
        {
            try
            {
                XPathNavigator root = new XPathDocument(_sVersionsFile).CreateNavigator();
                foreach (XPathNavigator package in root.Select("/*/*"))
                {
                    if (package.Name == _sKey && package.GetAttribute("Version", "") == sNewVersion)
                    {
                        foreach (XPathNavigator file in package.SelectChildren(XPathNodeType.Element))
                        {
                            UpdateItem item = new UpdateItem(file.Clone());
                            // The entry's element name is the role, for example "MasterXML"; an
                            // unknown name makes Enum.Parse throw, which ends the parse.
                            item.Filetype = (UpdateItemTypes)Enum.Parse(typeof(UpdateItemTypes), file.Name);
                            item.LocalSource = Path.Combine(Path.GetTempPath(), "AutoUpdate");

                            // For example, with the app at C:\x\App.exe, InstallLocation "data"
                            // and Filename "Same.txt", the installed copy is C:\x\data\Same.txt.
                            String sInstalled = Path.Combine(Path.GetDirectoryName(_sApp), item.InstallLocation, item.Filename);
                            // The installed file is hashed only when it exists; a missing file is
                            // always listed.
                            if (!File.Exists(sInstalled) || new UpdateItem(sInstalled).Hash != item.Hash)
                            {
                                _Files.Add(item);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A missing or malformed file, or a failing entry, is only printed; items already
                // added stay in the list.
                System.Console.WriteLine(e.Message);
            }
        }
        #endregion
    }
}
