/*
 * Reads firmware update packages from XML manifests, validates the files they name, and answers
 * selection questions about their components. ReadContentsFile scans a folder for XML manifests
 * that have a companion .sig file. For each one it builds an UpdatePackageContents holding typed
 * FirmwareComponent objects, support files, service lists and optional .oem overrides, and drops
 * components whose update files are absent. ValidateComponents then checks the byte size and hash
 * of each support file and component file, recording passes in static caches that every instance
 * and thread shares under reader-writer locks. GetRequiredFilesList, VersionMatch,
 * IsComponentTargetedMatch and GetModelFromList decide which files to send and which components or
 * models apply to a device, and the Copy methods produce working copies of packages and
 * components.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using System.Threading;
using System.IO;
using System.Drawing;
using System.Xml;
using System.Security.Cryptography;
using log4net;

namespace Matrox
{
    public partial class MatroxSv2FirmwareComponents
    {
        /// <summary>
        /// Logger named after the declaring type; ReadContentsFile writes parse errors and
        /// missing-group warnings to it.
        /// </summary>
        protected static readonly ILog Log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Static, so one value is shared by every instance and thread in the process; it starts as
        /// false.
        /// </summary>
        public static bool ForceScpFileCopy = false;

        /// <summary>
        /// ReadContentsFile sets Default when the PASSWORD element's text is "default" in any
        /// letter case and Full for any other text, including empty text.
        /// </summary>
        public enum PasswordSupport
        {
            /// <summary>
            /// Zero value of the enum, so a package whose manifest has no PASSWORD element stays at
            /// None.
            /// </summary>
            None,
            Default,
            Full
        }

        /// <summary>
        /// Selects how VersionMatch compares a device's current version with each entry of a
        /// component's VersionList; the UPDATECONDITION manifest element chooses it.
        /// </summary>
        public enum UpdateToCondition
        {
            /// <summary>
            /// Set by the FirmwareComponent constructor and handled by the default branch of
            /// VersionMatch as exact, case-sensitive string equality.
            /// </summary>
            Equals,
            /// <summary>
            /// Matches when the current version differs from at least one listed version.
            /// </summary>
            DoesNotEqual,
            /// <summary>
            /// Compares dot-separated numeric parts, so "2.10" counts as newer than "2.9" even
            /// though it sorts lower as a string.
            /// </summary>
            EqualOrGreaterVersion
        }

        /// <summary>
        /// Required is the zero value, so any component that the manifest marks neither primary nor
        /// optional ends up Required.
        /// </summary>
        public enum Importance
        {
            /// <summary>
            /// PRIMARYCOMPONENT demotes every earlier Primary in the package's top-level list to
            /// this value, so at most one top-level component stays Primary.
            /// </summary>
            Required,
            Primary,
            Optional
        }

        /// <summary>
        /// One parsed manifest. The constructor creates every list except
        /// CompleteFirmwareComponentList, which stays null until ReadContentsFile or Copy assigns
        /// it.
        /// </summary>
        public class UpdatePackageContents
        {
            /// <summary>
            /// Creating the lists and both information objects up front lets ReadContentsFile call
            /// Add and set fields without null checks.
            /// </summary>
            public UpdatePackageContents()
            {
                FirmwareComponentList = new List<FirmwareComponent>();
                SupportFileList = new List<SupportFile>();
                ProductIdentifierList = new List<string>();

                OriginalProductInformation = new CustomizableInformation();
                OemProductInformation = new CustomizableInformation();

                ServicesToStopBeforeUpdate = new List<string>();
                ServicesToStartBeforeUpdate = new List<string>();
            }
            
            /// <summary>
            /// Bare file name without directory, as set by ReadContentsFile. GetRequiredFilesList
            /// adds ".sig" and ".oem" to it to form companion file names.
            /// </summary>
            public string FileName { get; set; }
            /// <summary>
            /// Read-only stream that ReadContentsFile opens on the manifest and leaves open on a
            /// kept package; it is disposed only when the package is discarded.
            /// </summary>
            public FileStream FileLock { get; set; }
            /// <summary>
            /// Taken from the first VERSION of the Primary component, or else from the first
            /// VERSION of the first remaining component.
            /// </summary>
            public string Version { get; set; }
            public PasswordSupport PasswordProtected { get; set; }

            /// <summary>
            /// Collects each PRODUCTIDENTIFIER element; ReadContentsFile discards any package whose
            /// list is still empty after parsing.
            /// </summary>
            public List<string> ProductIdentifierList { get; set; }
            public string UnbrandedProductIdentifier { get; set; }
            /// <summary>
            /// Parsed with Convert.ToInt32 outside any try block, so non-numeric text throws out of
            /// ReadContentsFile and stops the whole folder scan.
            /// </summary>
            public int MaximumHardwareVersion { get; set; }
            public int MinimumHardwareVersion { get; set; }
            public string DevicePath { get; set; }

            /// <summary>
            /// Top-level components that survived pruning. Prototype components, those with a
            /// PROTOTYPE command, are reachable only through a component's ChildPrototypeList.
            /// </summary>
            public List<FirmwareComponent> FirmwareComponentList { get; set; }
            /// <summary>
            /// A separate list object holding the same component objects as FirmwareComponentList
            /// at the end of parsing. A caller can remove entries from FirmwareComponentList and
            /// still reach every component through this list.
            /// </summary>
            public List<FirmwareComponent> CompleteFirmwareComponentList { get; set; }
            public List<SupportFile> SupportFileList { get; set; }

            /// <summary>
            /// An OEM value wins unless it is null or whitespace. ReadContentsFile gives the
            /// original value a fixed default, so a parsed package never returns an empty
            /// identifier here.
            /// </summary>
            public string UpnpIdentifier
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.UpnpIdentifier))
                    {
                        return OriginalProductInformation.UpnpIdentifier;
                    }
                    return OemProductInformation.UpnpIdentifier;
                }
            }

            /// <summary>
            /// Same override rule as UpnpIdentifier, but the original value has no default and can
            /// be null.
            /// </summary>
            public string Manufacturer
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.Manufacturer))
                    {
                        return OriginalProductInformation.Manufacturer;
                    }
                    return OemProductInformation.Manufacturer;
                }
            }

            /// <summary>
            /// Same override rule as Manufacturer.
            /// </summary>
            public string ManufacturerUrl
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ManufacturerUrl))
                    {
                        return OriginalProductInformation.ManufacturerUrl;
                    }
                    return OemProductInformation.ManufacturerUrl;
                }
            }

            /// <summary>
            /// Tests the OEM list by count rather than by content, so a single empty MODEL entry in
            /// the .oem file still replaces the original list. The list instance is returned, not a
            /// copy.
            /// </summary>
            public List<string> ModelList
            {
                get
                {
                    if (OemProductInformation.ModelList.Count > 0)
                    {
                        return OemProductInformation.ModelList;
                    }
                    return OriginalProductInformation.ModelList;
                }
            }

            /// <summary>
            /// Same override rule as Manufacturer.
            /// </summary>
            public string ModelUrl
            {
                get
                {
                    if (string.IsNullOrWhiteSpace(OemProductInformation.ModelUrl))
                    {
                        return OriginalProductInformation.ModelUrl;
                    }
                    return OemProductInformation.ModelUrl;
                }
            }



            /// <summary>
            /// Filled from the manifest's root elements. The Copy method for packages shares this
            /// object with the copy.
            /// </summary>
            public CustomizableInformation OriginalProductInformation
            { get; set; }

            /// <summary>
            /// Filled only from a .oem companion file. Each field is read through the fallback
            /// getters above, so empty OEM fields fall back to the original values.
            /// </summary>
            public CustomizableInformation OemProductInformation
            { get; set; }



            /// <summary>
            /// Filled from SERVICE or STOPSERVICE entries inside BEFOREUPDATE; both element names
            /// mean stop.
            /// </summary>
            public List<string> ServicesToStopBeforeUpdate { get; set; }
            /// <summary>
            /// Filled from STARTSERVICE entries inside BEFOREUPDATE.
            /// </summary>
            public List<string> ServicesToStartBeforeUpdate { get; set; }
            
            public override string ToString()
            {
                return FileName;
            }
        }

        /// <summary>
        /// An extra file listed in the manifest. ReadContentsFile keeps an entry only if it has a
        /// name and at least one of the two hashes.
        /// </summary>
        public class SupportFile
        {
            public string Name { get; set; }
            /// <summary>
            /// Must equal the file's byte length exactly, or validation fails before the hash is
            /// compared.
            /// </summary>
            public long Size { get; set; }
            public string MD5 { get; set; }
            /// <summary>
            /// When present, it is used instead of MD5 during validation.
            /// </summary>
            public string SHA256 { get; set; }
            /// <summary>
            /// Opened by ValidateComponents just before hashing and left open afterwards.
            /// </summary>
            public FileStream FileLock { get; set; }
            
            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Base record for one updatable item from the manifest. The constructor fills string and
        /// list properties so that parsing and Copy can append without null checks.
        /// </summary>
        public class FirmwareComponent
        {
            public FirmwareComponent()
            {
                Name = string.Empty;
                Tag = string.Empty;
                VersionList = new List<string>();
                RequiredAfterList = new List<string>();
                RequiredBeforeList = new List<string>();
                ContainsList = new List<string>();
                ChildPrototypeList = new List<FirmwareComponent>();
                ChildIndex = string.Empty;
                // Repeats the enum's zero value explicitly, so VersionMatch treats components with
                // no UPDATECONDITION as exact matches.
                RequiresUpdateCondition = UpdateToCondition.Equals;
                DeleteEntry = new List<string>();
            }

            public string Name { get; set; }
            public string FriendlyName { get; set; }
            public string Tag { get; set; }
            /// <summary>
            /// Read by IsComponentTargetedMatch; its form (contains a colon, contains a dash or is
            /// four characters long, or none of these) picks the kind of comparison.
            /// </summary>
            public string TargetDeviceIdentifier { get; set; }

            /// <summary>
            /// ReadContentsFile fills a missing group with a fixed default and logs an error.
            /// </summary>
            public string Group { get; set; }

            public string Path { get; set; }

            /// <summary>
            /// Declared byte length from SIZE. For components checked during pruning it is
            /// overwritten with the real size of the file found on disk.
            /// </summary>
            public long Size { get; set; }
            /// <summary>
            /// Any entry can satisfy VersionMatch, but entry 0 has extra roles: it supplies the
            /// package Version, and the "%filemd5%" placeholder and the EDID rule both overwrite
            /// it.
            /// </summary>
            public List<string> VersionList { get; set; }

            public UpdateToCondition RequiresUpdateCondition { get; set; }
            public bool UnknownVersionDetected { get; set; }
            public Importance ComponentImportance { get; set; }

            /// <summary>
            /// A name containing "%index%" is a wildcard template that AddChildComponentFiles
            /// expands; ValidateComponents and pruning skip names containing "%" or spaces.
            /// </summary>
            public string UpdateFileName { get; set; }
            /// <summary>
            /// Lowercased during parsing. A component with no MD5 is subject to the existence check
            /// and pruning in ReadContentsFile.
            /// </summary>
            public string UpdateFileMD5 { get; set; }
            public string UpdateFileSha256 { get; set; }

            /// <summary>
            /// Set by the LATER element.
            /// </summary>
            public bool CanBePerformedLater { get; set; }

            /// <summary>
            /// Filled from REQUIRESBEFORE elements.
            /// </summary>
            public List<string> RequiredBeforeList { get; set; }
            public int RequiredBeforeIndex { get; set; }
            /// <summary>
            /// Filled from REQUIRES elements, so the element name without "BEFORE" maps to the
            /// "After" list.
            /// </summary>
            public List<string> RequiredAfterList { get; set; }

            /// <summary>
            /// Set by CURRENT, by a FILE name ending in ".rpm", and for every SERVICE component.
            /// </summary>
            public bool MustUpdateWhileCurrentBoot { get; set; }
            public bool MustUpdateWhileNotCurrentBoot { get; set; }

            public int Percentage { get; set; }
            /// <summary>
            /// ReadContentsFile raises 0 (also the result when WEIGHT is absent) to 1; negative
            /// values are kept.
            /// </summary>
            public int Weight { get; set; }

            /// <summary>
            /// Set by SKIPVALIDATION and always set for NETWORK components.
            /// </summary>
            public bool SkipValidation { get; set; }

            /// <summary>
            /// Filled from CONTAINS elements; Copy shares this list rather than duplicating it.
            /// </summary>
            public List<string> ContainsList { get; set; }

            /// <summary>
            /// Links to prototype components defined earlier in the same manifest, matched by exact
            /// name through CHILD elements.
            /// </summary>
            public List<FirmwareComponent> ChildPrototypeList { get; set; }

            /// <summary>
            /// A non-empty value sends the parsed component to the local prototype list instead of
            /// FirmwareComponentList, so it can only be reached as a child.
            /// </summary>
            public string PrototypeIndexListCommand { get; set; }

            public bool ChildrenFound { get; set; }

            public string ChildIndex { get; set; }

            public bool CanDetectChildrenWhenOutdated { get; set; }

            /// <summary>
            /// Set by APPENDPARENTNAME.
            /// </summary>
            public bool AppendParentName { get; set; }
            /// <summary>
            /// ReadContentsFile sets this to true for every parsed component, and SIMPLECHILD turns
            /// it back off.
            /// </summary>
            public bool AppendIndex { get; set; }

            public bool RebootAfterUpdate { get; set; }
            public bool RebootRequired { get; set; }
            public bool FileRequiredToGetVersion { get; set; }

            public bool Completed { get; set; }

            public FileStream FileLock { get; set; }

            public bool Sign { get; set; }

            /// <summary>
            /// Filled from DELETEENTRY elements; Copy shares this list.
            /// </summary>
            public List<string> DeleteEntry { get; set; }

            /// <summary>
            /// When true, Name is also a file path tested with File.Exists against the process's
            /// current directory, not the package folder.
            /// </summary>
            public bool RequiresComponentNameFileToExist { get; set; }
            
            /// <summary>
            /// Creates a new object of the same concrete type and copies fields across. VersionList
            /// and a service component's ServiceNameList get fresh lists with the same strings,
            /// while the other list properties stay shared with the source. UnknownVersionDetected,
            /// ChildrenFound, RebootRequired, Completed and FileLock are not copied, so they start
            /// at their defaults on the copy.
            /// </summary>
            public static FirmwareComponent Copy( FirmwareComponent copyFromComponent )
            {
                FirmwareComponent newComponent = null;

                // PartitionInformation adds no fields of its own, so only the base fields below
                // are copied.
                if( copyFromComponent is PartitionInformation )
                {
                    newComponent = new PartitionInformation( );
                }
                else if( copyFromComponent is FileSystemImageComponent ||
                         copyFromComponent is FileSystemComponent ||
                         copyFromComponent is ScriptComponent )
                {
                    // FileSystemImageComponent and ScriptComponent both derive from
                    // FileSystemComponent, so the specific types must be tested before falling
                    // through to the plain file-system branch.
                    if( copyFromComponent is FileSystemImageComponent )
                    {
                        newComponent = new FileSystemImageComponent( );

                        ( ( FileSystemImageComponent )newComponent ).ExtractedSize = ( ( FileSystemImageComponent )copyFromComponent ).ExtractedSize;
                        ( ( FileSystemComponent )newComponent ).FilesToPreserveList = ( ( FileSystemComponent )copyFromComponent ).FilesToPreserveList;
                    }
                    else if( copyFromComponent is ScriptComponent )
                    {
                        // Only Command is copied for a script, so its FilesToPreserveList stays
                        // the empty list created by the constructor.
                        newComponent = new ScriptComponent( );
                        ( ( ScriptComponent )newComponent ).Command = ( ( ScriptComponent )copyFromComponent ).Command;
                    }
                    else
                    {
                        newComponent = new FileSystemComponent( );

                        ( ( FileSystemComponent )newComponent ).FilesToPreserveList = ( ( FileSystemComponent )copyFromComponent ).FilesToPreserveList;
                    }

                    ( ( FileSystemComponent )newComponent ).VersionCommand = ( ( FileSystemComponent )copyFromComponent ).VersionCommand;
                    ( ( FileSystemComponent )newComponent ).LegacyVersionCommand = ( ( FileSystemComponent )copyFromComponent ).LegacyVersionCommand;
                    ( ( FileSystemComponent )newComponent ).MountFolder = ( ( FileSystemComponent )copyFromComponent ).MountFolder;
                    ( ( FileSystemComponent )newComponent ).RpmInstalledFile = ( ( FileSystemComponent )copyFromComponent ).RpmInstalledFile;
                    ( ( FileSystemComponent )newComponent ).RpmPackageName = ( ( FileSystemComponent )copyFromComponent ).RpmPackageName;
                    ( ( FileSystemComponent )newComponent ).RpmExtraParameters = ( ( FileSystemComponent )copyFromComponent ).RpmExtraParameters;
                }
                else if( copyFromComponent is NetworkAddress )
                {
                    // Both address strings are copied by reference, which is safe to share because
                    // strings are immutable.
                    newComponent = new NetworkAddress( );

                    ( ( NetworkAddress )newComponent ).MacAddress = ( ( NetworkAddress )copyFromComponent ).MacAddress;
                    ( ( NetworkAddress )newComponent ).CurrentAddress = ( ( NetworkAddress )copyFromComponent ).CurrentAddress;
                }
                else if( copyFromComponent is ServiceComponent )
                {
                    // The constructor creates an empty ServiceNameList, so the loop below fills
                    // the copy's own list instead of sharing the source's.
                    newComponent = new ServiceComponent( );

                    foreach( string serviceName in( ( ServiceComponent )copyFromComponent ).ServiceNameList )
                    {
                        ( ( ServiceComponent )newComponent ).ServiceNameList.Add( serviceName );
                    }

                }
                else
                {
                    // Any other type, including unknown subclasses, becomes a plain
                    // FirmwareComponent, and subclass fields are lost.
                    newComponent = new FirmwareComponent( );
                }

                newComponent.AppendParentName = copyFromComponent.AppendParentName;
                newComponent.AppendIndex = copyFromComponent.AppendIndex;
                newComponent.CanBePerformedLater = copyFromComponent.CanBePerformedLater;
                newComponent.CanDetectChildrenWhenOutdated = copyFromComponent.CanDetectChildrenWhenOutdated;
                newComponent.ChildIndex = copyFromComponent.ChildIndex;
                // Shared reference: adding a child to either component's list changes both.
                newComponent.ChildPrototypeList = copyFromComponent.ChildPrototypeList;
                newComponent.ComponentImportance = copyFromComponent.ComponentImportance;
                newComponent.ContainsList = copyFromComponent.ContainsList;
                newComponent.Group = copyFromComponent.Group;
                newComponent.MustUpdateWhileCurrentBoot = copyFromComponent.MustUpdateWhileCurrentBoot;
                newComponent.MustUpdateWhileNotCurrentBoot = copyFromComponent.MustUpdateWhileNotCurrentBoot;
                newComponent.Name = copyFromComponent.Name;
                newComponent.FriendlyName = copyFromComponent.FriendlyName;
                newComponent.Tag = copyFromComponent.Tag;
                newComponent.Path = copyFromComponent.Path;
                newComponent.Percentage = copyFromComponent.Percentage;
                newComponent.PrototypeIndexListCommand = copyFromComponent.PrototypeIndexListCommand;
                newComponent.RequiredAfterList = copyFromComponent.RequiredAfterList;
                newComponent.TargetDeviceIdentifier = copyFromComponent.TargetDeviceIdentifier;
                newComponent.RequiresComponentNameFileToExist = copyFromComponent.RequiresComponentNameFileToExist;
                newComponent.Size = copyFromComponent.Size;
                newComponent.SkipValidation = copyFromComponent.SkipValidation;
                newComponent.UpdateFileMD5 = copyFromComponent.UpdateFileMD5;
                newComponent.UpdateFileSha256 = copyFromComponent.UpdateFileSha256;
                newComponent.UpdateFileName = copyFromComponent.UpdateFileName;
                // VersionList is duplicated entry by entry. Overwriting VersionList[0] on the copy
                // therefore leaves the source unchanged.
                foreach( string version in copyFromComponent.VersionList )
                {
                    newComponent.VersionList.Add( version );
                }
                newComponent.RequiresUpdateCondition = copyFromComponent.RequiresUpdateCondition;
                newComponent.Weight = copyFromComponent.Weight;
                newComponent.RequiredBeforeList = copyFromComponent.RequiredBeforeList;
                newComponent.RebootAfterUpdate = copyFromComponent.RebootAfterUpdate;
                newComponent.FileRequiredToGetVersion = copyFromComponent.FileRequiredToGetVersion;
                newComponent.RequiredBeforeIndex = copyFromComponent.RequiredBeforeIndex;
                newComponent.Sign = copyFromComponent.Sign;
                newComponent.DeleteEntry = copyFromComponent.DeleteEntry;

                return newComponent;
            }

            public override string ToString()
            {
                return Name;
            }
        }

        /// <summary>
        /// Created for FILESYSTEM elements and used as the base of the image and script types. Its
        /// fields are set in ReadContentsFile through casts that fail for other types.
        /// </summary>
        public class FileSystemComponent : FirmwareComponent
        {
            public FileSystemComponent()
                : base()
            {
                FilesToPreserveList = new List<string>();
            }

            /// <summary>
            /// ReadContentsFile replaces "%filesize%" and "%blocksize%" in this text once the
            /// file's real size is known.
            /// </summary>
            public string VersionCommand { get; set; }
            public string LegacyVersionCommand { get; set; }

            public string MountFolder { get; set; }

            /// <summary>
            /// Filled from PRESERVEFILE elements.
            /// </summary>
            public List<string> FilesToPreserveList { get; set; }

            public string RpmInstalledFile { get; set; }

            public string RpmPackageName { get; set; }

            public string RpmExtraParameters { get; set; }
        }

        /// <summary>
        /// Created for FILESYSTEMIMAGE elements.
        /// </summary>
        public class FileSystemImageComponent : FileSystemComponent
        {
            /// <summary>
            /// Parsed from EXTRACTEDSIZE; it is never counted into GetRequiredFilesList's total.
            /// </summary>
            public long ExtractedSize { get; set; }

            public FileSystemImageComponent()
                : base()
            {
            }
        }

        /// <summary>
        /// Created for RUN elements.
        /// </summary>
        public class ScriptComponent : FileSystemComponent
        {
            /// <summary>
            /// For EDID-named components, ReadContentsFile reads the word after "%source%" in this
            /// text as a file path.
            /// </summary>
            public string Command { get; set; }
            public ScriptComponent()
                : base()
            {
            }
        }

        /// <summary>
        /// Created for PARTITION elements; it has no fields beyond the base class.
        /// </summary>
        public class PartitionInformation : FirmwareComponent
        {
            public PartitionInformation()
                : base()
            {
            }
        }

        /// <summary>
        /// Created for NETWORK elements, which ReadContentsFile marks with SkipValidation.
        /// </summary>
        public class NetworkAddress : FirmwareComponent
        {
            public string CurrentAddress { get; set; }
            public string MacAddress {get;set; }

            public NetworkAddress()
                : base()
            {
            }
        }

        /// <summary>
        /// Created for root-level SERVICE elements, which ReadContentsFile marks to update during
        /// the current boot.
        /// </summary>
        public class ServiceComponent : FirmwareComponent
        {
            public ServiceComponent()
                : base()
            {
                ServiceNameList = new List<string>();
            }

            /// <summary>
            /// Filled from SERVICENAME elements; Copy duplicates it per component.
            /// </summary>
            public List<string> ServiceNameList { get; set; }
        }

        /// <summary>
        /// Returns true if at least one VersionList entry satisfies the component's condition. A
        /// null or whitespace current version, or an empty list, gives false. Once a match is
        /// found, later entries cannot clear it.
        /// </summary>
        public static bool VersionMatch( FirmwareComponent firmwareComponent, string currentVersion )
        {
            bool match = false;

            if( string.IsNullOrWhiteSpace( currentVersion ) )
            {
                return match;
            }

            foreach( string version in firmwareComponent.VersionList )
            {
                switch( firmwareComponent.RequiresUpdateCondition )
                {
                    case UpdateToCondition.DoesNotEqual:
                        // With several listed versions this is true whenever any entry differs.
                        // For example, list {"1.0","2.0"} against current "1.0" matches because it
                        // differs from "2.0".
                        if( currentVersion != version &&
                            !string.IsNullOrEmpty( currentVersion ) )
                        {
                            match = true;
                        }
                        break;
                    // Compares part by part as integers; missing parts and parts that fail
                    // int.TryParse count as 0. The first differing part decides, and equality
                    // through every part also counts as a match.
                    case UpdateToCondition.EqualOrGreaterVersion:
                        {
                            bool isEqualMatch = true;

                            string currentVersionNumber = currentVersion;
                            string newVersionNumber = version;

                            string[] currentSplit = currentVersionNumber.Split( '.' );
                            string[] newSplit = newVersionNumber.Split( '.' );
                            // Uses the longer length so trailing parts are compared. "1.2" against
                            // "1.2.0" pads to 1,2,0 versus 1,2,0 and matches.
                            int versionLength = currentSplit.Length > newSplit.Length ? currentSplit.Length : newSplit.Length;

                            for( int index = 0 ; index < versionLength ; ++index )
                            {
                                int currentInt = 0;
                                int newInt = 0;

                                if( index < currentSplit.Length )
                                {
                                    int.TryParse( currentSplit[ index ], out currentInt );
                                }
                                if( index < newSplit.Length )
                                {
                                    int.TryParse( newSplit[ index ], out newInt );
                                }

                                // A larger listed part means the device is older. Current "1.2"
                                // against listed "1.3" fails at index 1 because 3 > 2.
                                if( newInt > currentInt )
                                {
                                    isEqualMatch = false;
                                    break;
                                }
                                else if( newInt < currentInt )
                                {
                                    // A smaller listed part means the device is newer, so the
                                    // comparison stops with isEqualMatch still true. Current
                                    // "2.10" against "2.9" stops at index 1 (9 < 10) and matches.
                                    break;
                                }
                            }

                            if( isEqualMatch )
                            {
                                match = true;
                            }
                        }
                        break;
                    default:
                        // Equals and any other value use exact, case-sensitive equality.
                        if( currentVersion == version )
                        {
                            match = true;
                        }
                        break;
                }
            }

            return match;
        }

        /// <summary>
        /// Lists the bare names of files to transfer for a package and sums their sizes into
        /// totalFileSize. sourceFolder is joined by plain concatenation, so it must end with a
        /// directory separator. Declared Size values are summed for support files and components,
        /// while files matched by a wildcard add their real on-disk lengths.
        /// </summary>
        public static List<string> GetRequiredFilesList( UpdatePackageContents fileContents, string sourceFolder, bool includeAllComponentFiles, out long totalFileSize )
        {
            totalFileSize = 0;
            List<string> requiredFilesToUpdate = new List<string>( );

            // The manifest itself always comes first.
            requiredFilesToUpdate.Add( fileContents.FileName );

            // When includeAllComponentFiles is true the .sig name is added even if the file does
            // not exist.
            if( includeAllComponentFiles || File.Exists( sourceFolder + fileContents.FileName + ".sig" ) )
            {
                requiredFilesToUpdate.Add( fileContents.FileName + ".sig" );
            }

            // Only the appended "name.xml.oem" form is checked here, not the "name.oem" form that
            // ReadContentsFile also accepts.
            if( File.Exists( sourceFolder + fileContents.FileName + ".oem" ) )
            {
                requiredFilesToUpdate.Add( fileContents.FileName + ".oem" );
            }

            // A manifest's support files replace the fixed fallback list below.
            if( fileContents.SupportFileList.Count > 0 )
            {
                foreach( SupportFile supportFile in fileContents.SupportFileList )
                {
                    requiredFilesToUpdate.Add( supportFile.Name );
                    totalFileSize += supportFile.Size;
                }
            }
            else
            {
                // Used when the manifest lists no support files. These three names add nothing to
                // totalFileSize.
                requiredFilesToUpdate.Add( "Tools.tar.gz" );
                requiredFilesToUpdate.Add( "log4net.dll" );
                requiredFilesToUpdate.Add( "LocalUpdater.exe" );
            }

            if( includeAllComponentFiles )
            {
                // The full list still contains components that a caller may have removed from
                // FirmwareComponentList.
                foreach( FirmwareComponent component in fileContents.CompleteFirmwareComponentList )
                {
                    if( component.RequiresComponentNameFileToExist )
                    {
                        // Tested against the current directory; a file that is missing there is
                        // simply left out.
                        if( File.Exists( component.Name ) )
                        {
                            requiredFilesToUpdate.Add( component.Name );
                        }
                    }

                    if( !string.IsNullOrWhiteSpace( component.UpdateFileName ) )
                    {
                        // This name and its Size are added without a duplicate check.
                        // AddChildComponentFiles then finds the same name already listed and skips
                        // it, so a non-wildcard name's size is counted once here. A "%index%"
                        // template name is added literally here and then expanded.
                        requiredFilesToUpdate.Add( component.UpdateFileName );
                        totalFileSize += component.Size;

                        // Also walks the component's prototype children, adding their expanded
                        // file names.
                        AddChildComponentFiles( requiredFilesToUpdate, component, sourceFolder, ref totalFileSize );
                    }
                }
            }
            else
            {
                // Same steps as above, limited to the components still in the package's current
                // list.
                foreach( FirmwareComponent component in fileContents.FirmwareComponentList )
                {
                    if( component.RequiresComponentNameFileToExist )
                    {
                        if( File.Exists( component.Name ) )
                        {
                            requiredFilesToUpdate.Add( component.Name );
                        }
                    }

                    if( !string.IsNullOrWhiteSpace( component.UpdateFileName ) )
                    {
                        requiredFilesToUpdate.Add( component.UpdateFileName );
                        totalFileSize += component.Size;
                        AddChildComponentFiles( requiredFilesToUpdate, component, sourceFolder, ref totalFileSize );
                    }
                }
            }

            return requiredFilesToUpdate;
        }

        /// <summary>
        /// Adds all child files recursively (some prototypes have multiple child prototypes etc.).  
        /// Takes wildcards into account to add based on file pattern.
        /// </summary>
        private static void AddChildComponentFiles( List<string> fileList, FirmwareComponent firmwareComponent, string sourceFolder, ref long totalFileSize )
        {
            // Works on a local copy so the wildcard substitution below does not change the
            // component.
            string updateFilename = firmwareComponent.UpdateFileName;

            if( !string.IsNullOrWhiteSpace( updateFilename ) )
            {
                if( updateFilename.Contains( "%index%" ) )
                {
                    // Turns the template into a Directory.GetFiles pattern; for example
                    // "panel_%index%.bin" becomes "panel_*.bin".
                    updateFilename = updateFilename.Replace( "%index%", "*" );
                    string[] filteredFileNames = null;

                    try
                    {
                        // Any exception, such as a missing folder, is swallowed and leaves
                        // filteredFileNames null so the fallback below runs.
                        filteredFileNames = Directory.GetFiles( sourceFolder, updateFilename );
                    }
                    catch
                    {
                    }

                    if( filteredFileNames == null || filteredFileNames.Length == 0 ) // not found, try the folder where the exe is being ran from
                    {
                        try
                        {
                            string fullPath = Application.ExecutablePath;
                            // Keeps everything up to and including the last separator, giving the
                            // executable's folder with a trailing separator.
                            fullPath = fullPath.Substring( 0, fullPath.LastIndexOf( Path.DirectorySeparatorChar ) + 1 );
                            filteredFileNames = Directory.GetFiles( fullPath, updateFilename );
                        }
                        catch
                        {
                        }
                    }

                    foreach( string filteredFile in filteredFileNames )
                    {
                        // Only the bare name goes into the list, and names already present are
                        // skipped, so each matched file's length is counted once.
                        string justFilename = filteredFile.Substring( filteredFile.LastIndexOf( Path.DirectorySeparatorChar ) + 1 );
                        if( !fileList.Contains( justFilename ) )
                        {
                            fileList.Add( justFilename );
                            System.IO.FileInfo fileInfo = new System.IO.FileInfo( filteredFile );
                            totalFileSize += fileInfo.Length;
                        }
                    }
                }
                else if( !fileList.Contains( firmwareComponent.UpdateFileName ) )
                {
                    fileList.Add( firmwareComponent.UpdateFileName );
                    totalFileSize += firmwareComponent.Size;
                }
            }

            // Recurses into every child prototype whether or not this component had a file, so
            // nested prototype files are included too.
            foreach( FirmwareComponent childComponent in firmwareComponent.ChildPrototypeList )
            {
                AddChildComponentFiles( fileList, childComponent, sourceFolder, ref totalFileSize );
            }
        }

        /// <summary>
        /// Substring test: returns true if childComponentName contains the name of this component
        /// or of any descendant. For example, a parent named "FPGA" matches "FPGA_2" at once
        /// without visiting children. An empty parent name always matches, because every string
        /// contains the empty string.
        /// </summary>
        public static bool ComponentContainsChildRecursive( FirmwareComponent parentComponent, string childComponentName )
        {
            bool match = false;

            if( childComponentName.Contains( parentComponent.Name ) )
            {
                match = true;
            }
            else if( parentComponent.ChildPrototypeList.Count > 0 )
            {
                foreach( FirmwareComponent childComponent in parentComponent.ChildPrototypeList )
                {
                    if( ComponentContainsChildRecursive( childComponent, childComponentName ) )
                    {
                        match = true;
                        break;
                    }
                }
            }

            return match;
        }

        /// <summary>
        /// A one-entry list is returned as is without parsing. Otherwise each entry is split on
        /// "::" and the first part is compared with subSystemID case-insensitively. For example,
        /// {"1A2B::M1","3C4D::M2"} with "1a2b" returns "M1". If nothing matches, or the list is
        /// empty, the result is null.
        /// </summary>
        public static string GetModelFromList( List<string> modelList, string subSystemID )
        {
            string model = null;

            if( modelList.Count == 1 )
            {
                model = modelList[ 0 ];
            }
            else
            {
                foreach( string modelEntry in modelList )
                {
                    // RemoveEmptyEntries drops empty pieces, so an entry starting with "::" yields
                    // the model as tokens[0].
                    string[] tokens = modelEntry.Split( new string[] { "::" }, StringSplitOptions.RemoveEmptyEntries );
                    if( tokens[ 0 ].ToUpper( ) == subSystemID.ToUpper( ) )
                    {
                        model = tokens[ 1 ];
                        break;
                    }
                }
            }

            return model;
        }

        /// <summary>
        /// Static cache of components whose file passed validation, shared by every instance and
        /// thread. Lookups use UpdateFileName alone, so a later call for a different sourceFolder
        /// skips any file name already cached.
        /// </summary>
        static List<FirmwareComponent> validatedComponentCacheList = new List<MatroxSv2FirmwareComponents.FirmwareComponent>();
        /// <summary>
        /// Guards validatedComponentCacheList. Only one thread at a time can hold the upgradeable
        /// read lock, so the scan, hash and add for components run one thread at a time.
        /// </summary>
        static ReaderWriterLockSlim validatedComponentCacheListLocker = new ReaderWriterLockSlim();

        /// <summary>
        /// Static cache of support files that passed validation, looked up by Name alone.
        /// </summary>
        static List<SupportFile> validatedSupportFileCacheList = new List<MatroxSv2FirmwareComponents.SupportFile>( );
        /// <summary>
        /// Guards validatedSupportFileCacheList in the same upgradeable-read-then-write pattern as
        /// the component cache.
        /// </summary>
        static ReaderWriterLockSlim validatedSupportFileCacheListLocker = new ReaderWriterLockSlim();
        
        /// <summary>
        /// Checks support files first and component files only if every support file passed,
        /// stopping at the first failure. Each failure is reported through updateDelegate with -1
        /// as its first argument, when a delegate is given. A package with no top-level components
        /// returns false without any message.
        /// </summary>
        public bool ValidateComponents( string sourceFolder, UpdatePackageContents updatePackage, UpdateDelegate updateDelegate )
        {
            bool valid = updatePackage.FirmwareComponentList.Count > 0;
            foreach( SupportFile supportFile in updatePackage.SupportFileList )
            {
                bool skipValidation = false;
                // The lock is held from the cache lookup through the add, so two threads cannot
                // both miss the cache and hash the same file at the same time.
                validatedSupportFileCacheListLocker.EnterUpgradeableReadLock( );
                try
                {
                    foreach( SupportFile validatedFile in validatedSupportFileCacheList )
                    {
                        if( validatedFile.Name == supportFile.Name )
                        {
                            skipValidation = true;
                            break;
                        }
                    }

                    if( !skipValidation )
                    {
                        if( File.Exists( sourceFolder + supportFile.Name ) )
                        {
                            // The stream stays open on the SupportFile after this method returns.
                            // With the default share mode other handles can read the file but
                            // cannot write to it.
                            supportFile.FileLock = new FileStream( sourceFolder + supportFile.Name, FileMode.Open, FileAccess.Read );

                            long tempSize = 0;
                            string tempHash = null;
                            // SHA256 is used whenever the manifest gives one; parsing guarantees
                            // that at least one of the two hashes is present.
                            bool useSha256 = !string.IsNullOrWhiteSpace( supportFile.SHA256 );
                            // If reading fails, GetFileInfo returns the text "BAD", which never
                            // equals a hex digest, so the failure surfaces below as a hash
                            // mismatch.
                            GetFileInfo( sourceFolder + supportFile.Name, useSha256, out tempSize, out tempHash );

                            // A size mismatch is reported as such, and the hash result is not
                            // compared.
                            if( supportFile.Size == tempSize )
                            {
                                bool hashMatch = false;
                                if( useSha256 )
                                {
                                    // Both sides are lowercased, so manifest hex digits in either
                                    // case are accepted.
                                    hashMatch = supportFile.SHA256.ToLower() == tempHash.ToLower();
                                }
                                else
                                {
                                    hashMatch = supportFile.MD5.ToLower() == tempHash.ToLower();
                                }
                                if( hashMatch )
                                {
                                    // Taking the write lock while holding the upgradeable read
                                    // lock is the upgrade ReaderWriterLockSlim permits; it is
                                    // released right after the add.
                                    validatedSupportFileCacheListLocker.EnterWriteLock( );
                                    validatedSupportFileCacheList.Add( supportFile );
                                    validatedSupportFileCacheListLocker.ExitWriteLock( );
                                }
                                else
                                {
                                    if( updateDelegate != null )
                                    {
                                        updateDelegate( -1, ( useSha256 ? "SHA256" : "MD5" ) + " sum does not match for file: " + supportFile.Name + " Hash=" + tempHash );
                                    }
                                    valid = false;
                                }
                            }
                            else
                            {
                                if( updateDelegate != null )
                                {
                                    updateDelegate( -1, "Size does not match for file: " + supportFile.Name + " size=" + tempSize );
                                }
                                valid = false;
                            }
                        }
                        else
                        {
                            if( updateDelegate != null )
                            {
                                updateDelegate( -1, "Cannot find file: " + supportFile.Name );
                            }
                            valid = false;
                        }
                    }
                }
                finally
                {
                    validatedSupportFileCacheListLocker.ExitUpgradeableReadLock( );
                }
                // Support files after the first failure are not checked.
                if( !valid )
                {
                    break;
                }
            }

            if( valid )
            {
                foreach( FirmwareComponent component in updatePackage.FirmwareComponentList )
                {
                    // Continue only if the file name exists, a good sign the component is relevant and has a file to update.
                    if( !string.IsNullOrWhiteSpace( component.UpdateFileName ) && !component.UpdateFileName.Contains( "%" ) && !component.UpdateFileName.Contains( " " ) )
                    {
                        // Names with "%" (templates) or spaces are skipped entirely and leave
                        // valid unchanged.
                        bool skipValidation = false;
                        validatedComponentCacheListLocker.EnterUpgradeableReadLock( );
                        try
                        {
                            foreach( FirmwareComponent validatedComponent in validatedComponentCacheList )
                            {
                                // A cached entry with the same file name counts as already
                                // validated, even if it came from another package.
                                if( validatedComponent.UpdateFileName == component.UpdateFileName )
                                {
                                    skipValidation = true;
                                    break;
                                }
                            }
                            if( !skipValidation )
                            {
                                if( File.Exists( sourceFolder + component.UpdateFileName ) )
                                {
                                    // A file that exists but has neither hash is accepted without
                                    // a size check and is not cached.
                                    if( !string.IsNullOrWhiteSpace( component.UpdateFileMD5 ) || !string.IsNullOrWhiteSpace( component.UpdateFileSha256 ) )
                                    {
                                        // Same read lock as for support files; it stays open on
                                        // the component.
                                        component.FileLock = new FileStream( sourceFolder + component.UpdateFileName, FileMode.Open, FileAccess.Read );

                                        long tempSize = 0;
                                        string tempHash = null;
                                        bool useSha256 = !string.IsNullOrWhiteSpace( component.UpdateFileSha256 );
                                        GetFileInfo( sourceFolder + component.UpdateFileName, useSha256, out tempSize, out tempHash );

                                        // Compared against Size, which pruning in ReadContentsFile
                                        // may already have replaced with the real size for
                                        // MD5-less components.
                                        if( component.Size == tempSize )
                                        {
                                            bool hashMatch = false;
                                            if( useSha256 )
                                            {
                                                hashMatch = component.UpdateFileSha256.ToLower() == tempHash.ToLower();
                                            }
                                            else
                                            {
                                                hashMatch = component.UpdateFileMD5.ToLower() == tempHash.ToLower();
                                            }
                                            if( hashMatch )
                                            {
                                                validatedComponentCacheListLocker.EnterWriteLock( );
                                                validatedComponentCacheList.Add( component );
                                                validatedComponentCacheListLocker.ExitWriteLock( );
                                            }
                                            else
                                            {
                                                if( updateDelegate != null )
                                                {
                                                    updateDelegate( -1, ( useSha256 ? "SHA256" : "MD5" ) + " sum does not match for file: " + component.UpdateFileName + " Hash=" + tempHash );
                                                }
                                                valid = false;
                                            }
                                        }
                                        else
                                        {
                                            if( updateDelegate != null )
                                            {
                                                updateDelegate( -1, "Size does not match for file: " + component.UpdateFileName + " size=" + tempSize );
                                            }
                                            valid = false;
                                        }
                                    }
                                }
                                else
                                {
                                    // A listed, non-template file that is absent fails validation
                                    // even when the component has no hash.
                                    if( updateDelegate != null )
                                    {
                                        updateDelegate( -1, "Cannot find file: " + component.UpdateFileName );
                                    }
                                    valid = false;
                                }
                            }
                        }
                        finally
                        {
                            validatedComponentCacheListLocker.ExitUpgradeableReadLock( );
                        }
                        // Later components are not checked after the first failure.
                        if( !valid )
                        {
                            break;
                        }
                    }
                }
            }

            return valid;
        }

        /// <summary>
        /// Loads every *.xml manifest in sourceFolder that has a "name.xml.sig" companion and
        /// returns the packages that name at least one product identifier. Root element names are
        /// compared case-insensitively. Each kept package holds a read lock on its manifest. Errors
        /// in individual component or support-file fields are logged and skipped, but load errors,
        /// bad hardware versions and pruning errors propagate to the caller.
        /// </summary>
        public List<UpdatePackageContents> ReadContentsFile( string sourceFolder )
        {
            List<UpdatePackageContents> updatePackageList = new List<UpdatePackageContents>( );

            // Only the folder itself is searched, not subfolders.
            string[] files = Directory.GetFiles( sourceFolder, "*.xml" );
            for( int fileIndex = 0 ; fileIndex < files.Length ; ++fileIndex )
            {
                string filename = files[ fileIndex ];

                // signed _only_ with rsaSignSha256DivertUpdater.  since we aren't periodically checking for updates after the local update begins
                // we can just check if there's a .sig, i.e. don't have to verify the signature
                if( File.Exists( filename + ".sig" ) )
                {
                    XmlDocument doc = new XmlDocument( );
                    // With no resolver, loading does not fetch external resources such as DTDs or
                    // referenced entities.
                    doc.XmlResolver = null;
                    doc.Load( filename );
                    XmlElement root = doc.DocumentElement;

                    // A manifest with an empty root element yields no package and gets no lock.
                    if( root.HasChildNodes )
                    {
                        UpdatePackageContents updatePackageContents = new UpdatePackageContents( );
                        // The lock is opened before parsing, so a discarded package must dispose
                        // it, as the else branch further down does.
                        updatePackageContents.FileLock = new FileStream( filename, FileMode.Open, FileAccess.Read );
                        // Splits on a backslash if the path contains one and otherwise on a slash;
                        // for example "/pkg/a.xml" gives "a.xml".
                        updatePackageContents.FileName = filename.Substring( filename.LastIndexOf( filename.Contains( "\\" ) ? '\\' : '/' ) + 1 );

                        // Prototype components stay local to this manifest. A CHILD reference
                        // finds only prototypes that appear earlier in document order.
                        List<FirmwareComponent> childTypeFirmwareComponents = new List<FirmwareComponent>( );

                        for( int childIndex = 0 ; childIndex < root.ChildNodes.Count ; ++childIndex )
                        {
                            // Uppercasing makes element names case-insensitive; for example
                            // "Model" and "MODEL" are handled the same way.
                            string childName = root.ChildNodes[ childIndex ].Name.ToUpper( );
                            if( childName == "PRODUCTIDENTIFIER" )
                            {
                                updatePackageContents.ProductIdentifierList.Add( root.ChildNodes[ childIndex ].InnerText );
                            }
                            else if( childName == "UNBRANDEDPRODUCTIDENTIFIER" )
                            {
                                updatePackageContents.UnbrandedProductIdentifier = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "MAXIMUMHARDWAREVERSION" )
                            {
                                // Not inside a try block, so non-numeric text throws out of the
                                // method.
                                updatePackageContents.MaximumHardwareVersion = Convert.ToInt32( root.ChildNodes[ childIndex ].InnerText );
                            }
                            else if( childName == "MINIMUMHARDWAREVERSION" )
                            {
                                updatePackageContents.MinimumHardwareVersion = Convert.ToInt32( root.ChildNodes[ childIndex ].InnerText );
                            }
                            else if( childName == "DEVICEPATH" )
                            {
                                updatePackageContents.DevicePath = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "PASSWORD" )
                            {
                                // Any text other than "default", including empty text, selects
                                // Full.
                                if( root.ChildNodes[ childIndex ].InnerText.ToLower( ) == "default" )
                                {
                                    updatePackageContents.PasswordProtected = PasswordSupport.Default;
                                }
                                else
                                {
                                    updatePackageContents.PasswordProtected = PasswordSupport.Full;
                                }
                            }
                            else if( childName == "UPNPIDENTIFIER" )
                            {
                                updatePackageContents.OriginalProductInformation.UpnpIdentifier = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "MANUFACTURER" )
                            {
                                updatePackageContents.OriginalProductInformation.Manufacturer = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "MANUFACTURERURL" )
                            {
                                updatePackageContents.OriginalProductInformation.ManufacturerUrl = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "MODEL" )
                            {
                                // Repeated MODEL elements accumulate; GetModelFromList treats a
                                // multi-entry list as "subsystem::model" pairs.
                                updatePackageContents.OriginalProductInformation.ModelList.Add( root.ChildNodes[ childIndex ].InnerText );
                            }
                            else if( childName == "MODELURL" )
                            {
                                updatePackageContents.OriginalProductInformation.ModelUrl = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "ETHERNETPORTPRIORITY" )
                            {
                                // Only the original information holds this field; the .oem file
                                // cannot override it.
                                updatePackageContents.OriginalProductInformation.EthernetPortPriority = root.ChildNodes[ childIndex ].InnerText;
                            }
                            else if( childName == "SUPPORTFILE" )
                            {
                                // Each field is parsed inside its own try block. A bad SIZE is
                                // logged and leaves Size at 0, which later fails validation unless
                                // the file is empty.
                                SupportFile supportFile = new SupportFile( );
                                for( int supportFileInfoIndex = 0 ; supportFileInfoIndex < root.ChildNodes[ childIndex ].ChildNodes.Count ; ++supportFileInfoIndex )
                                {
                                    string infoName = root.ChildNodes[ childIndex ].ChildNodes[ supportFileInfoIndex ].Name.ToUpper( );
                                    string innerText = root.ChildNodes[ childIndex ].ChildNodes[ supportFileInfoIndex ].InnerText;
                                    try
                                    {
                                        switch( infoName )
                                        {
                                            case "FILE":
                                                supportFile.Name = innerText;
                                                break;

                                            case "SIZE":
                                                supportFile.Size = Convert.ToInt64( innerText );
                                                break;

                                            case "MD5":
                                                supportFile.MD5 = innerText;
                                                break;

                                            case "SHA256":
                                                supportFile.SHA256 = innerText;
                                                break;
                                        }
                                    }
                                    catch( Exception ex )
                                    {
                                        Log.Error( "ReadContentsFile() threw an exception while reading file " + filename + ": ", ex );
                                    }
                                }

                                // Entries without a name or without any hash are dropped silently.
                                if( !string.IsNullOrWhiteSpace( supportFile.Name ) && ( !string.IsNullOrWhiteSpace( supportFile.MD5 ) || !string.IsNullOrWhiteSpace( supportFile.SHA256 ) ) )
                                {
                                    updatePackageContents.SupportFileList.Add( supportFile );
                                }
                            }
                            else if( childName == "BEFOREUPDATE" )
                            {

                                // Inside BEFOREUPDATE, SERVICE means stop, unlike a root-level
                                // SERVICE element, which becomes a ServiceComponent below. Other
                                // element names here are ignored.
                                for( int supportFileInfoIndex = 0 ; supportFileInfoIndex < root.ChildNodes[ childIndex ].ChildNodes.Count ; ++supportFileInfoIndex )
                                {
                                    string infoName = root.ChildNodes[ childIndex ].ChildNodes[ supportFileInfoIndex ].Name.ToUpper( );
                                    string innerText = root.ChildNodes[ childIndex ].ChildNodes[ supportFileInfoIndex ].InnerText;

                                    if( infoName == "SERVICE" || infoName == "STOPSERVICE" )
                                    {
                                        updatePackageContents.ServicesToStopBeforeUpdate.Add( innerText );
                                    }
                                    else if( infoName == "STARTSERVICE" )
                                    {
                                        updatePackageContents.ServicesToStartBeforeUpdate.Add( innerText );
                                    }
                                }
                            }
                            else if( root.ChildNodes[ childIndex ].HasChildNodes )
                            {
                                // Text content is itself a child node, so any non-empty element
                                // not handled above becomes a component; only empty elements are
                                // skipped. Unknown element names produce a plain
                                // FirmwareComponent.
                                FirmwareComponent component = null;

                                if( childName == "FILESYSTEMIMAGE" )
                                {
                                    component = new FileSystemImageComponent( );
                                }
                                else if( childName == "FILESYSTEM" )
                                {
                                    component = new FileSystemComponent( );
                                }
                                else if( childName == "RUN" )
                                {
                                    component = new ScriptComponent( );
                                }
                                else if( childName == "PARTITION" )
                                {
                                    component = new PartitionInformation( );
                                }
                                else if( childName == "NETWORK" )
                                {
                                    component = new NetworkAddress( );
                                    component.SkipValidation = true;
                                }
                                else if( childName == "SERVICE" )
                                {
                                    component = new ServiceComponent( );
                                    component.MustUpdateWhileCurrentBoot = true;
                                }
                                else
                                {
                                    component = new FirmwareComponent( );
                                }

                                // Every parsed component starts with index appending on;
                                // SIMPLECHILD turns it off.
                                component.AppendIndex = true;

                                for( int dataIndex = 0 ; dataIndex < root.ChildNodes[ childIndex ].ChildNodes.Count ; ++dataIndex )
                                {
                                    string infoName = root.ChildNodes[ childIndex ].ChildNodes[ dataIndex ].Name.ToUpper( );
                                    string innerText = root.ChildNodes[ childIndex ].ChildNodes[ dataIndex ].InnerText;
                                    // A failure in one field, such as bad number text or a cast to
                                    // the wrong subtype, is logged, and parsing continues with the
                                    // next field.
                                    try
                                    {
                                        switch( infoName )
                                        {
                                            case "PRIMARYCOMPONENT":
                                                // Demotes earlier Primary components to Required.
                                                // This component is not in the list yet and
                                                // prototypes are never in it, so the last top-level
                                                // PRIMARYCOMPONENT stays Primary.
                                                component.ComponentImportance = Importance.Primary;
                                                foreach( FirmwareComponent currentComponent in updatePackageContents.FirmwareComponentList )
                                                {
                                                    if( currentComponent.ComponentImportance == Importance.Primary )
                                                    {
                                                        currentComponent.ComponentImportance = Importance.Required;
                                                    }
                                                }
                                                break;

                                            case "OPTIONALCOMPONENT":
                                                component.ComponentImportance = Importance.Optional;
                                                break;

                                            case "NAME":
                                                component.Name = innerText;
                                                break;

                                            case "FRIENDLYNAME":
                                                component.FriendlyName = innerText;
                                                break;

                                            case "TARGETDEVICE":
                                                component.TargetDeviceIdentifier = innerText;
                                                break;

                                            case "FILEREQUIRED":
                                                // Only the element's presence matters; its text is
                                                // ignored.
                                                component.RequiresComponentNameFileToExist = true;
                                                break;

                                            case "GROUP":
                                                component.Group = innerText;
                                                break;

                                            case "SIZE":
                                                component.Size = Convert.ToInt64( innerText );
                                                break;

                                            case "FILE":
                                                component.UpdateFileName = innerText;
                                                // The ".rpm" suffix test is case-sensitive, so a
                                                // name ending in ".RPM" does not force a
                                                // current-boot update.
                                                if( component.UpdateFileName.EndsWith( ".rpm" ) )
                                                {
                                                    component.MustUpdateWhileCurrentBoot = true;
                                                }
                                                break;

                                            case "MD5":
                                                // Lowercasing here keeps stored hashes consistent
                                                // with the lowercase hex that GetFileInfo produces.
                                                component.UpdateFileMD5 = innerText.ToLower( );
                                                break;

                                            case "SHA256":
                                                component.UpdateFileSha256 = innerText.ToLower( );
                                                break;

                                            case "VERSION":
                                                // Repeated VERSION elements accumulate, and
                                                // VersionMatch accepts any of them.
                                                component.VersionList.Add( innerText );
                                                break;

                                            case "VERSIONREQUIRESFILE":
                                                component.FileRequiredToGetVersion = true;
                                                break;

                                            case "UPDATECONDITION":
                                                if( innerText.ToUpper( ) == "NOTEQUAL" ) // Cannot be more "attribute-like" since in original schema this is exclusive from Version
                                                {
                                                    component.RequiresUpdateCondition = UpdateToCondition.DoesNotEqual;
                                                }
                                                else if( innerText.ToUpper( ) == "EQUALORGREATER" )
                                                {
                                                    component.RequiresUpdateCondition = UpdateToCondition.EqualOrGreaterVersion;
                                                }
                                                break;

                                            case "LATER":
                                                component.CanBePerformedLater = true;
                                                break;

                                            case "REQUIRES":
                                                component.RequiredAfterList.Add( innerText );
                                                break;

                                            case "REQUIRESBEFORE":
                                                component.RequiredBeforeList.Add( innerText );
                                                break;

                                            // This and the other cast cases throw
                                            // InvalidCastException for a component of the wrong
                                            // type. The per-field catch logs the error, and that
                                            // field is ignored.
                                            case "VERSIONCOMMAND":
                                                ( ( FileSystemComponent )component ).VersionCommand = innerText;
                                                break;

                                            case "LEGACYVERSIONCOMMAND":
                                                ( ( FileSystemComponent )component ).LegacyVersionCommand = innerText;
                                                break;

                                            case "MOUNTFOLDER":
                                                ( ( FileSystemComponent )component ).MountFolder = innerText;
                                                break;

                                            case "RPMINSTALLEDFILE":
                                                ( ( FileSystemComponent )component ).RpmInstalledFile = innerText;
                                                break;

                                            case "RPMPACKAGENAME":
                                                ( ( FileSystemComponent )component ).RpmPackageName = innerText;
                                                break;

                                            case "RPMEXTRAPARAMETERS":
                                                ( ( FileSystemComponent )component ).RpmExtraParameters = innerText;
                                                break;

                                            case "PRESERVEFILE":
                                                ( ( FileSystemComponent )component ).FilesToPreserveList.Add( innerText );
                                                break;

                                            // Requires a FILESYSTEMIMAGE component; on a plain
                                            // FILESYSTEM component the cast fails and is logged.
                                            case "EXTRACTEDSIZE":
                                                ( ( FileSystemImageComponent )component ).ExtractedSize = Convert.ToInt64( innerText );
                                                break;

                                            // Requires a ServiceComponent, so it works only under
                                            // a root-level SERVICE element.
                                            case "SERVICENAME":
                                                ( ( ServiceComponent )component ).ServiceNameList.Add( innerText );
                                                break;

                                            case "PATH":
                                                component.Path = innerText;
                                                break;

                                            // Requires a RUN component.
                                            case "COMMAND":
                                                ( ( ScriptComponent )component ).Command = innerText;
                                                break;

                                            case "CURRENT":
                                                component.MustUpdateWhileCurrentBoot = true;
                                                break;

                                            case "NOTCURRENT":
                                                component.MustUpdateWhileNotCurrentBoot = true;
                                                break;

                                            case "WEIGHT":
                                                component.Weight = Convert.ToInt32( innerText );
                                                break;

                                            case "SKIPVALIDATION":
                                                component.SkipValidation = true;
                                                break;

                                            case "CONTAINS":
                                                component.ContainsList.Add( innerText );
                                                break;

                                            case "PROTOTYPE":
                                                component.PrototypeIndexListCommand = innerText;
                                                break;

                                            // Exact-name search among prototypes already parsed;
                                            // the first match is linked, and an unknown name is
                                            // ignored without logging.
                                            case "CHILD":
                                                foreach( FirmwareComponent prototype in childTypeFirmwareComponents )
                                                {
                                                    if( prototype.Name == innerText )
                                                    {
                                                        component.ChildPrototypeList.Add( prototype );
                                                        break;
                                                    }
                                                }
                                                break;

                                            case "CANDETECTCHILDRENWHENOUTDATED":
                                                component.CanDetectChildrenWhenOutdated = true;
                                                break;

                                            case "APPENDPARENTNAME":
                                                component.AppendParentName = true;
                                                break;

                                            case "SIMPLECHILD":
                                                component.AppendIndex = false;
                                                break;

                                            case "REBOOTAFTERUPDATE":
                                                component.RebootAfterUpdate = true;
                                                break;

                                            case "SIGN":
                                                component.Sign = true;
                                                break;

                                            case "DELETEENTRY":
                                                component.DeleteEntry.Add( innerText );
                                                break;
                                        }
                                    }
                                    catch( Exception ex )
                                    {
                                        Log.Error( "ReadContentsFile() threw an exception while reading file " + filename + ": ", ex );
                                    }
                                }

                                // Gives every component a non-zero weight when WEIGHT is absent or
                                // 0.
                                if( component.Weight == 0 )
                                {
                                    component.Weight = 1;
                                }

                                // The display name falls back to Name, which may itself be empty.
                                if( string.IsNullOrWhiteSpace( component.FriendlyName ) )
                                {
                                    component.FriendlyName = component.Name;
                                }

                                if( string.IsNullOrWhiteSpace( component.Group ) )
                                {
                                    Log.Error( "Component " + component.FriendlyName + " does not have a group, defaulting to SV2." );
                                    component.Group = "SV2";
                                }

                                // Components with a PROTOTYPE command go only to the local
                                // prototype list and are never returned directly.
                                if( string.IsNullOrWhiteSpace( component.PrototypeIndexListCommand ) )
                                {
                                    updatePackageContents.FirmwareComponentList.Add( component );
                                }
                                else
                                {
                                    childTypeFirmwareComponents.Add( component );
                                }
                            }
                        }

                        // Walks the top-level list with an index because components are removed in
                        // place during the walk.
                        for( int componentIndex = 0 ; componentIndex < updatePackageContents.FirmwareComponentList.Count ; ++componentIndex )
                        {
                            FirmwareComponent checkComponent = updatePackageContents.FirmwareComponentList[ componentIndex ];

                            if( checkComponent.ComponentImportance == Importance.Primary )
                            {
                                // A Primary component must have at least one VERSION; otherwise
                                // indexing VersionList[0] throws out of the method.
                                updatePackageContents.Version = checkComponent.VersionList[ 0 ];
                            }

                            // Remove component if the file doesn't exist or couldn't be obtained.  This may mean that hardware does not have a component present.
                            // Ex: UpdaterForLinux without EDID inserted into SV2
                            if( string.IsNullOrWhiteSpace( checkComponent.UpdateFileMD5 ) && !string.IsNullOrWhiteSpace( checkComponent.UpdateFileName ) &&
                                !checkComponent.UpdateFileName.Contains( "%" ) && !checkComponent.UpdateFileName.Contains( " " ) )
                            {
                                // Only components with no MD5 and a plain file name (no "%" or
                                // space) reach this check. Components that have an MD5 are kept as
                                // declared even if the file is missing.
                                bool componentIsRelevant = false;
                                if( File.Exists( sourceFolder + checkComponent.UpdateFileName ) )
                                {
                                    componentIsRelevant = true;
                                }
                                else if( checkComponent.UpdateFileName.EndsWith( ".ppm" ) )
                                {
                                    // Create a new file if .ppm is present (there must be at least 2 files starting like <filename>_NumberMonitors.ppm*
                                    string tempString = checkComponent.UpdateFileName.Substring( 0, checkComponent.UpdateFileName.Length - 3 ) + "*";
                                    // Strips "ppm" and appends "*"; for example "panel.ppm"
                                    // becomes the pattern "panel.*", which matches sibling files
                                    // with any extension.
                                    string[] foundMultipleEdids = Directory.GetFiles( sourceFolder, tempString );
                                    if( foundMultipleEdids.Length > 0 )
                                    {
                                        // The target file is created before the conversion, and
                                        // the finally block deletes it again if the conversion
                                        // does not finish.
                                        StreamWriter writer = File.CreateText( sourceFolder + checkComponent.UpdateFileName );
                                        try
                                        {
                                            // Want to combine all of the found edid files into one ppm file so that the 
                                            // updater will only update all of the ppm values in one single update.
                                            Bitmap image = new Bitmap( foundMultipleEdids[ 0 ], true );
                                            // Writes the plain PPM header: the P3 magic, a comment
                                            // line, width and height, and the maximum channel
                                            // value of 255.
                                            writer.WriteLine( "P3" );
                                            writer.WriteLine( "#Created by FirmwareUpdater" );
                                            writer.WriteLine( image.Width + " " + image.Height );
                                            writer.WriteLine( "255" );

                                            string currentLine = string.Empty;
                                            for( int y = 0 ; y < image.Height ; ++y )
                                            {
                                                for( int x = 0 ; x < image.Width ; ++x )
                                                {
                                                    Color color = image.GetPixel( x , y );
                                                    // Each pixel adds its red, green and blue values in
                                                    // decimal, each followed by a space.
                                                    currentLine += "" + color.R + " " + color.G + " " + color.B + " ";
                                                    // A pixel adds at most 12 characters ("255 255 255
                                                    // "). Since the line is flushed as soon as it
                                                    // exceeds 58, every written line is at most 70
                                                    // characters.
                                                    if( currentLine.Length > 58 )//70 - 12 (for vertical image):
                                                    {
                                                        writer.WriteLine( currentLine );
                                                        currentLine = string.Empty;
                                                    }
                                                }
                                            }

                                            // Writes the last partial line so that trailing pixels
                                            // are not lost.
                                            if( !string.IsNullOrWhiteSpace( currentLine ) )
                                            {
                                                writer.WriteLine( currentLine );
                                            }

                                            componentIsRelevant = true;
                                        }
                                        catch
                                        {
                                        }
                                        finally
                                        {
                                            // The writer must be closed before File.Delete,
                                            // because the open stream would keep the file in use.
                                            writer.Close( );
                                            if( !componentIsRelevant )
                                            {
                                                File.Delete( sourceFolder + checkComponent.UpdateFileName );
                                            }
                                        }
                                    }
                                }

                                if( componentIsRelevant )
                                {
                                    long tempSize;
                                    string tempMD5;
                                    // Passing false requests MD5, so tempMD5 is the file's
                                    // lowercase hex MD5, or "BAD" if reading failed.
                                    GetFileInfo( sourceFolder + checkComponent.UpdateFileName, false, out tempSize, out tempMD5 );
                                    // Replaces the declared size with the real one;
                                    // ValidateComponents later compares against this value.
                                    checkComponent.Size = tempSize;

                                    // Such components must be RUN components whose Command
                                    // contains "%source%", or the cast or the indexing throws. For
                                    // example, "load %source%p.bin 1" splits to ["load ", "p.bin
                                    // 1"], and its first word "p.bin" is passed to
                                    // Edid.GetEdidMd5Sum, whose result becomes VersionList[0].
                                    if( checkComponent.Name.Contains( "EDID" ) && checkComponent.Name != "EDID_MICROCONTROLLER" && checkComponent.Name != "EDID" )
                                    {
                                        string[] tokens = ( ( ScriptComponent )checkComponent ).Command.Split( new string[] { "%source%" }, StringSplitOptions.RemoveEmptyEntries );
                                        tokens = tokens[ 1 ].Split( ' ' );
                                        checkComponent.VersionList[ 0 ] = Edid.GetEdidMd5Sum( tokens[ 0 ] );
                                    }
                                    else if( checkComponent.VersionList[ 0 ].ToLower( ) == "%filemd5%" )
                                    {
                                        checkComponent.VersionList[ 0 ] = tempMD5.ToLower( );
                                    }

                                    if( checkComponent is FileSystemComponent )
                                    {
                                        FileSystemComponent fileSystemComponent = ( FileSystemComponent )checkComponent;
                                        if( !string.IsNullOrWhiteSpace( fileSystemComponent.VersionCommand ) )
                                        {
                                            // Finds the largest power of two up to 1024 that
                                            // divides the size exactly. For 3072 bytes it keeps
                                            // 1024 (3 blocks); for 1536, 1536 % 1024 is 512, so it
                                            // halves to 512 (3 blocks). An odd size falls to 1,
                                            // and a zero size keeps 1024 with 0 blocks.
                                            int divideBy = 1024;
                                            while( tempSize % divideBy != 0 )
                                            {
                                                divideBy /= 2;
                                            }
                                            // Both placeholders are replaced in the same command,
                                            // so the block count and block size always multiply
                                            // back to the file size.
                                            fileSystemComponent.VersionCommand = fileSystemComponent.VersionCommand.Replace( "%filesize%", ( tempSize / divideBy ).ToString( ) ).Replace( "%blocksize%", divideBy.ToString( ) );
                                        }
                                    }
                                }
                                else
                                {
                                    // Stepping the index back keeps the loop from skipping the
                                    // element that moves into the removed slot.
                                    updatePackageContents.FirmwareComponentList.RemoveAt( componentIndex );
                                    --componentIndex;
                                }
                            }
                        }

                        // When no Primary component set the Version, the first remaining
                        // component's first version is used, if there is one.
                        if( string.IsNullOrWhiteSpace( updatePackageContents.Version ) && updatePackageContents.FirmwareComponentList.Count > 0 && updatePackageContents.FirmwareComponentList[ 0 ].VersionList.Count > 0 )
                        {
                            updatePackageContents.Version = updatePackageContents.FirmwareComponentList[ 0 ].VersionList[ 0 ];
                        }

                        if( string.IsNullOrWhiteSpace( updatePackageContents.OriginalProductInformation.UpnpIdentifier ) )
                        {
                            // Fixed default, so the UpnpIdentifier getter has a value even without
                            // OEM data.
                            updatePackageContents.OriginalProductInformation.UpnpIdentifier = "mono-upnp-sv2";
                        }

                        // Packages without a PRODUCTIDENTIFIER are never returned.
                        if( updatePackageContents.ProductIdentifierList.Count > 0 )
                        {
                            updatePackageList.Add( updatePackageContents );

                            string oemFilename = null;
                            if( File.Exists( filename + ".oem" ) )
                            {
                                // "name.xml.oem" takes precedence over "name.oem".
                                oemFilename = filename + ".oem";
                            }
                            else if( File.Exists( filename.Substring( 0, filename.Length - 3 ) + "oem" ) )
                            {
                                // Replaces the last three characters, which are "xml" for names
                                // found by the "*.xml" search, so "a.xml" becomes "a.oem".
                                oemFilename = filename.Substring( 0, filename.Length - 3 ) + "oem";
                            }

                            if( oemFilename != null )
                            {
                                XmlDocument oemDoc = new XmlDocument( );
                                oemDoc.XmlResolver = null;
                                // Loaded without a resolver, just like the manifest.
                                oemDoc.Load( oemFilename );
                                XmlElement oemRoot = oemDoc.DocumentElement;

                                if( oemRoot.HasChildNodes )
                                {
                                    // Only these five fields can be overridden; other elements in
                                    // the .oem file are ignored.
                                    for( int childIndex = 0 ; childIndex < oemRoot.ChildNodes.Count ; ++childIndex )
                                    {
                                        string childName = oemRoot.ChildNodes[ childIndex ].Name.ToUpper( );
                                        if( childName == "UPNPIDENTIFIER" )
                                        {
                                            updatePackageContents.OemProductInformation.UpnpIdentifier = oemRoot.ChildNodes[ childIndex ].InnerText;
                                        }
                                        else if( childName == "MANUFACTURER" )
                                        {
                                            updatePackageContents.OemProductInformation.Manufacturer = oemRoot.ChildNodes[ childIndex ].InnerText;
                                        }
                                        else if( childName == "MANUFACTURERURL" )
                                        {
                                            updatePackageContents.OemProductInformation.ManufacturerUrl = oemRoot.ChildNodes[ childIndex ].InnerText;
                                        }
                                        else if( childName == "MODEL" )
                                        {
                                            updatePackageContents.OemProductInformation.ModelList.Add( oemRoot.ChildNodes[ childIndex ].InnerText );
                                        }
                                        else if( childName == "MODELURL" )
                                        {
                                            updatePackageContents.OemProductInformation.ModelUrl = oemRoot.ChildNodes[ childIndex ].InnerText;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A discarded package releases its file.
                            updatePackageContents.FileLock.Dispose( );
                        }

                        // Taken after pruning, so it holds the same component objects as the
                        // pruned FirmwareComponentList but in a separate list.
                        updatePackageContents.CompleteFirmwareComponentList = new List<FirmwareComponent>( );
                        foreach( FirmwareComponent currentComponent in updatePackageContents.FirmwareComponentList )
                        {
                            updatePackageContents.CompleteFirmwareComponentList.Add( currentComponent );
                        }
                    }
                }
            }

            return updatePackageList;
        }

        /// <summary>
        /// Starts from true and narrows it. A required name file must exist in the current
        /// directory, and then TargetDeviceIdentifier, if set, must match the product. A colon form
        /// "pcb:subsys" needs a matching PcbNumber prefix and a case-insensitive SubsysID match. A
        /// value containing a dash, or four characters long, is a PcbNumber prefix, and any other
        /// value must equal SerialNumber exactly.
        /// </summary>
        public static bool IsComponentTargetedMatch( FirmwareComponent component, ProductInformation productInformation )
        {
            bool match = true;
            if( component.RequiresComponentNameFileToExist )
            {
                match = File.Exists( component.Name );
            }

            if( match && !string.IsNullOrWhiteSpace( component.TargetDeviceIdentifier ) )
            {
                if( component.TargetDeviceIdentifier.Contains( "-" ) || component.TargetDeviceIdentifier.Contains( ":" ) || component.TargetDeviceIdentifier.Length == 4 )
                {
                    // The colon test comes first, so a value with both a dash and a colon is
                    // handled as the colon form.
                    if( component.TargetDeviceIdentifier.Contains( ":" ) )
                    {
                        // Only the first two parts are used. For example, "1234:abcd" requires
                        // PcbNumber to start with "1234" and SubsysID to equal "ABCD" ignoring
                        // case.
                        string[] nums = component.TargetDeviceIdentifier.Split( ':' );
                        match = productInformation.PcbNumber.StartsWith( nums[ 0 ] ) && productInformation.SubsysID.ToUpper( ) == nums[ 1 ].ToUpper( );
                    }
                    else
                    {
                        match = productInformation.PcbNumber.StartsWith( component.TargetDeviceIdentifier );
                    }
                }
                else //->serial number
                {
                    // For example, a seven-character identifier without a dash or colon is
                    // compared with the serial number exactly.
                    match = component.TargetDeviceIdentifier == productInformation.SerialNumber;
                }
            }

            return match;
        }

        /// <summary>
        /// Returns the file's length and its lowercase hex hash: 32 characters for MD5, or 64 for
        /// SHA256. On any exception the hash becomes "BAD", and the size is whatever was read
        /// before the failure, 0 if the length lookup itself failed.
        /// </summary>
        public static void GetFileInfo( string filePath, bool useSha256, out long fileSize, out string fileHash )
        {
            fileSize = 0;
            fileHash = string.Empty;
            try
            {
                FileInfo fileInfo = new FileInfo( filePath );
                fileSize = fileInfo.Length;

                // Opening for read succeeds while a FileLock stream on the same file is open,
                // because both handles read and allow shared reading.
                Stream changesPackageStream = new FileStream( filePath, FileMode.Open, FileAccess.Read );

                if( useSha256 )
                {
                    SHA256 sha256 = SHA256.Create( );
                    // Compute the hash of the fileStream.
                    byte[] hashValue = sha256.ComputeHash( changesPackageStream );
                    foreach( byte hash in hashValue )
                    {
                        // "x2" writes each byte as two lowercase hex digits, which matches the
                        // lowercased manifest hashes.
                        fileHash += hash.ToString( "x2" );
                    }
                }
                else
                {
                    MD5 md5 = MD5.Create( );
                    // Compute the hash of the fileStream.
                    byte[] hashValue = md5.ComputeHash( changesPackageStream );
                    foreach( byte hash in hashValue )
                    {
                        fileHash += hash.ToString( "x2" );
                    }
                }

                changesPackageStream.Close( );
            }
            catch
            {
                // A sentinel that never equals a real digest, so callers report a mismatch instead
                // of catching an exception.
                fileHash = "BAD";
            }
        }

        /// <summary>
        /// Makes a working copy of a package. Components go through FirmwareComponent.Copy, and
        /// both of the copy's component lists hold the same new objects, built from the source's
        /// current FirmwareComponentList rather than its complete list. The product information
        /// objects, ProductIdentifierList and the SupportFile objects stay shared with the source.
        /// FileLock is not copied.
        /// </summary>
        public static UpdatePackageContents Copy( UpdatePackageContents fileContents )
        {
            UpdatePackageContents newFileContents = new UpdatePackageContents( );

            newFileContents = new UpdatePackageContents( );
            newFileContents.FileName = fileContents.FileName;
            newFileContents.UnbrandedProductIdentifier = fileContents.UnbrandedProductIdentifier;
            newFileContents.DevicePath = fileContents.DevicePath;
            newFileContents.PasswordProtected = fileContents.PasswordProtected;
            newFileContents.MaximumHardwareVersion = fileContents.MaximumHardwareVersion;
            newFileContents.MinimumHardwareVersion = fileContents.MinimumHardwareVersion;
            // Shared references: changing a field through either package changes both.
            newFileContents.OriginalProductInformation = fileContents.OriginalProductInformation;
            newFileContents.OemProductInformation = fileContents.OemProductInformation;
            newFileContents.ProductIdentifierList = fileContents.ProductIdentifierList;
            newFileContents.Version = fileContents.Version;
            newFileContents.FirmwareComponentList = new List<FirmwareComponent>( );
            newFileContents.CompleteFirmwareComponentList = new List<FirmwareComponent>( );
            // Adding each copy to both lists makes CompleteFirmwareComponentList start identical
            // to FirmwareComponentList.
            foreach( FirmwareComponent firmwareComponent in fileContents.FirmwareComponentList )
            {
                FirmwareComponent newComponent = FirmwareComponent.Copy( firmwareComponent );
                newFileContents.FirmwareComponentList.Add( newComponent );
                newFileContents.CompleteFirmwareComponentList.Add( newComponent );
            }

            // A new list but the same SupportFile objects, so a FileLock that validation sets
            // through one package is visible through the other.
            foreach( SupportFile supportFile in fileContents.SupportFileList )
            {
                newFileContents.SupportFileList.Add( supportFile );
            }

            // local copies
            newFileContents.ServicesToStopBeforeUpdate = new List<string>( );
            foreach( string serviceName in fileContents.ServicesToStopBeforeUpdate )
            {
                newFileContents.ServicesToStopBeforeUpdate.Add( serviceName );
            }

            newFileContents.ServicesToStartBeforeUpdate = new List<string>( );
            foreach( string serviceName in fileContents.ServicesToStartBeforeUpdate )
            {
                newFileContents.ServicesToStartBeforeUpdate.Add( serviceName );
            }

            return newFileContents;
        }
    }
}
