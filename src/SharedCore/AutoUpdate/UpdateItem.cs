/*
 * Models one file in an update set: its name, local folder, version, SHA-1 hash, install subfolder
 * and download source. An item is built either from a path on disk, which reads the product
 * version of .exe and .dll files and hashes the contents, or from an XML element through
 * ParseXMLData, and CreateXMLEntry writes the same element names back. CopyToDestination copies
 * the file from LocalSource into CopyDestination plus InstallLocation and refuses targets that
 * resolve outside CopyDestination. UpdateItemListSearch matches items by Filetype.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Windows.Forms;
using System.ComponentModel;

namespace SharedCore.AutoUpdate
{
    /// <summary>
    /// The public parameterless constructor and public settable properties let XmlSerializer
    /// round-trip this class, while CurrentVersion and Hash are kept out by XmlIgnore.
    /// </summary>
    [Serializable()]
    public class UpdateItem
    {
        #region member variables, constructors

        public UpdateItem()
        {

        }

        /// <summary>
        /// Fills fields from the children of the element rev points at; the parse result is
        /// discarded, so a failure leaves the item partly filled and is only written to the
        /// console.
        /// </summary>
        public UpdateItem(XPathNavigator rev)
        {
            ParseXMLData(rev);
        }

        /// <summary>
        /// Rereads version and hash from LocalSource\Filename and returns only whether hashing
        /// worked; if the file is gone, both keep their previous values and false is returned.
        /// </summary>
        public bool Refresh()
        {
            GetVersion();
            return ComputeHash();
        }

        /// <summary>
        /// Splits a full path, e.g. C:\App\bin\Tool.dll gives Filename Tool.dll and LocalSource
        /// C:\App\bin, then reads version and hash from that file.
        /// </summary>
        public UpdateItem(string sFilename)
        {
            _sFilename = Path.GetFileName(sFilename);
            _sLocalSource = Path.GetDirectoryName(sFilename);
            GetVersion();
            ComputeHash();
        }

        #endregion

        #region private methods

        /// <summary>
        /// Only .exe and .dll, in any letter case, are queried; other files keep whatever
        /// CurrentVersion they had, and errors appear in a modal message box as well as on the
        /// console.
        /// </summary>
        private void GetVersion()
        {
            string ext = Path.GetExtension(_sFilename).ToUpper();
            if (ext == ".EXE" || ext == ".DLL")
            {
                if (File.Exists(Path.Combine(_sLocalSource, _sFilename)))
                {
                    try
                    {
                        FileVersionInfo info = FileVersionInfo.GetVersionInfo(Path.Combine(LocalSource, Filename));
                        // A file without version information leaves the previous version in place.
                        if (info.ProductVersion != null)
                        {
                            _sCurrentVersion = info.ProductVersion;
                        }
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        MessageBox.Show(ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Both paths are made absolute and given exactly one trailing separator, so C:\Out\App
        /// matches base C:\Out but C:\OutOther does not; case is ignored and an empty base means
        /// the current directory.
        /// </summary>
        private static bool IsWithinFolder(string sBase, string sPath)
        {
            string sFullBase = Path.GetFullPath(sBase.Length == 0 ? "." : sBase)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string sFullPath = Path.GetFullPath(sPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return sFullPath.StartsWith(sFullBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reads the whole file into memory; on a missing file or read error it returns false and
        /// leaves the old hash values untouched.
        /// </summary>
        private bool ComputeHash()
        {
            bool bResult = false;

            if (File.Exists(Path.Combine(LocalSource, Filename)))
            {
                try
                {
                    byte[] binFile = File.ReadAllBytes(Path.Combine(LocalSource, Filename));
                    SHA1 sha1 = new SHA1CryptoServiceProvider();
                    _nHash = sha1.ComputeHash(binFile);

                    _sHash = "";
                    // Each byte is formatted without zero padding, so 0x0A gives "A" not "0A"; a
                    // 20-byte SHA-1 yields 20 to 40 characters, comparable only with hashes built
                    // the same way.
                    for (int i = 0; i < _nHash.Length; ++i)
                    {
                        _sHash += _nHash[i].ToString("X");
                    }

                    bResult = true;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            return bResult;
        }

        #endregion

        #region properties

        /// <summary>
        /// String fields start empty rather than null so Path.Combine, Contains and Length work on
        /// a freshly constructed item.
        /// </summary>
        protected string _sFilename = "";
        protected UpdateItemTypes _Filetype = UpdateItemTypes.Dependant;
        protected string _sCurrentVersion = "";
        /// <summary>
        /// Has no property, so it is never serialized, and it stays null until ComputeHash
        /// succeeds.
        /// </summary>
        protected byte[] _nHash;
        protected string _sHash = "";
        protected string _sLocalSource = "";
        protected string _sDownloadSource = "";
        protected string _sInstallLocation = "";
        protected string _sCopyDestination = "";

        [Browsable(true), CategoryAttribute("File"), Description("Name of the file")]
        public string Filename
        {
            get  { return _sFilename; }
            set  { _sFilename = value; }
        }

        /// <summary>
        /// The converter makes a property grid offer the enum's description strings as a fixed
        /// drop-down.
        /// </summary>
        [Browsable(true), CategoryAttribute("File"), Description("The files designation"), TypeConverter(typeof(UpdateItemTypeConverter))]
        public UpdateItemTypes Filetype
        {
            get { return _Filetype; }
            set { _Filetype = value; }
        }

        /// <summary>
        /// XmlIgnore keeps this out of XmlSerializer output, yet CreateXMLEntry and ParseXMLData
        /// still carry it as Version.
        /// </summary>
        [Browsable(true), CategoryAttribute("File"), XmlIgnore]
        public string CurrentVersion
        {
            get { return _sCurrentVersion; }
            set
            {
                _sCurrentVersion = value;
            }
        }

        [Browsable(true), CategoryAttribute("File"), XmlIgnore]
        public string Hash
        {
            get { return _sHash; }
            set { _sHash = value; }
        }

        [Browsable(true), CategoryAttribute("File")]
        public string LocalSource
        {
            get { return _sLocalSource; }
            set { _sLocalSource = value; }
        }

        [Browsable(true), CategoryAttribute("File")]
        public string DownloadSource
        {
            get { return _sDownloadSource; }
            set { _sDownloadSource = value; }
        }

        [Browsable(true), CategoryAttribute("File")]
        public string InstallLocation
        {
            get { return _sInstallLocation; }
            set 
            {
                _sInstallLocation = value;
                // Only one leading backslash is dropped, e.g. "\bin" becomes "bin", so
                // Path.Combine in CopyToDestination appends it instead of treating it as rooted;
                // forward slashes are left alone.
                if( _sInstallLocation.Length > 0 && (value[0]=='\\'))
                    _sInstallLocation = _sInstallLocation.Substring(1);        // remove path separator
            }
        }

        [Browsable(true), CategoryAttribute("File")]
        public string CopyDestination
        {
            get { return _sCopyDestination; }
            set { _sCopyDestination = value; }
        }

        #endregion

        #region public methods
        
        /// <summary>
        /// Sets InstallLocation to the part of LocalSource after sRoot: root C:\Build and
        /// LocalSource C:\Build\plugins give "\plugins", which the setter turns into "plugins". The
        /// test is a case-sensitive Contains, but the cut always removes the first sRoot.Length
        /// characters, so sRoot should begin LocalSource; an empty remainder returns false and
        /// changes nothing.
        /// </summary>
        public bool UpdateRoot(string sRoot)
        {
            bool bResult = false;
            if (_sLocalSource.Contains(sRoot))
            {
                string sLocation = _sLocalSource.Substring(sRoot.Length);
                if (sLocation.Length > 0)
                {
                    InstallLocation = sLocation;
                    bResult = true;
                }
            }
            return bResult;
        }

        /// <summary>
        /// File name and paths are XML-escaped; CurrentVersion and Hash are written here though
        /// the serializer ignores them.
        /// </summary>
        public string CreateXMLEntry(string sType)
        {
            StringBuilder sb = new StringBuilder();
            // sType becomes the element name unescaped, and Version and Hash are not escaped
            // either; LocalSource, CopyDestination and Filetype are not written at all.
            sb.Append("<").Append(sType).Append(">");
            sb.Append("<Filename>").Append(SecurityElement.Escape(_sFilename)).Append(@"</Filename>");
            sb.Append("<Version>").Append(_sCurrentVersion).Append(@"</Version>");
            sb.Append("<Hash>").Append(_sHash).Append(@"</Hash>");
            sb.Append("<InstallLocation>").Append(SecurityElement.Escape(_sInstallLocation)).Append(@"</InstallLocation>");
            sb.Append("<DownloadSource>").Append(SecurityElement.Escape(_sDownloadSource)).Append(@"</DownloadSource>");

            sb.Append(@"</").Append(sType).Append(">");

            return sb.ToString();
        }

        /// <summary>
        /// Expects rev on the item element, moves to its first child and walks the siblings,
        /// matching names exactly and skipping unknown ones. Version and Hash take InnerXml, which
        /// keeps escaped markup, while the others take Value, which unescapes it. The navigator is
        /// left where the walk ended, and false comes back only when an exception is thrown.
        /// </summary>
        public bool ParseXMLData(XPathNavigator rev)
        {
            bool bRes = false;

            try
            {
                rev.MoveToFirstChild();
                do
                {
                    if (rev.Name == "Filename")
                    {
                        _sFilename = rev.Value;
                    }
                    else if (rev.Name == "Version")
                    {
                        _sCurrentVersion = rev.InnerXml;
                    }
                    else if (rev.Name == "Hash")
                    {
                        _sHash = rev.InnerXml;
                    }
                    else if (rev.Name == "InstallLocation")
                    {
                        // Goes through the setter so a leading backslash read from XML is dropped
                        // too.
                        InstallLocation = rev.Value;
                    }
                    else if (rev.Name == "DownloadSource")
                    {
                        _sDownloadSource = rev.Value;
                    }
                } while (rev.MoveToNext());

                bRes = true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return bRes;
        }

        /// <summary>
        /// Copies LocalSource\Filename to CopyDestination\InstallLocation\Filename, replacing any
        /// existing file, and returns false if the source is missing or any IO step throws.
        /// </summary>
        public bool CopyToDestination()
        {
            bool bResult = false;
            string srcPath = Path.Combine(_sLocalSource, _sFilename);
            string destFolder = Path.Combine(_sCopyDestination, _sInstallLocation);
            string destPath = Path.Combine(destFolder, _sFilename);

            try
            {
                // Checking both folder and file path catches ".." or a rooted path in
                // InstallLocation or Filename, e.g. InstallLocation "..\other", before any
                // directory is created.
                if (!IsWithinFolder(_sCopyDestination, destFolder) || !IsWithinFolder(_sCopyDestination, destPath))
                {
                    return false;
                }

                if (File.Exists(srcPath))
                {
                    if (!Directory.Exists(_sCopyDestination))
                    // if directory doesn't exist, create it
                    {
                        Directory.CreateDirectory(_sCopyDestination);
                    }
                    
                    if(Directory.Exists(_sCopyDestination))
                    {
                        if (!Directory.Exists(destFolder))
                            Directory.CreateDirectory(destFolder);

                        if (File.Exists(destPath))
                        {
                            // Clearing attributes removes read-only so Delete succeeds, and
                            // File.Copy without overwrite needs the target gone.
                            File.SetAttributes(destPath, FileAttributes.Normal);
                            File.Delete(destPath);
                        }

                        File.Copy(srcPath, destPath);
                        bResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }

            return bResult;
        }

        #endregion
    }


    /// <summary>
    /// IsMatch fits the Predicate&lt;UpdateItem&gt; shape, so it can be passed to List.Find or
    /// FindAll to select items of one Filetype.
    /// </summary>
    public class UpdateItemListSearch
    {
        private UpdateItemTypes _match;

        public UpdateItemListSearch(UpdateItemTypes match)
        {
            _match = match;
        }

        /// <summary>
        /// A null item throws NullReferenceException.
        /// </summary>
        public bool IsMatch(UpdateItem item)
        {
            return item.Filetype == _match;
        }
    }
}
