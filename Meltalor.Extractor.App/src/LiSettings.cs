/*
 * Loads and saves application settings as JSON in a PortableStorage store, with a one-way
 * migration from an older XML format. LiSettings.load reads settings.json; when that stream is
 * missing it builds settings from _LiSettingsLegacy, which reads settings.xml, and any other read
 * or parse failure leaves a default LiSettings. After either path, load attaches the storage so
 * save can write back, and fills in a client id and culture name. LiUserSettings holds the
 * user-facing options nested inside LiSettings, while _LiSettingsLegacy keeps its own fields and
 * writes itself back to XML shortly after any setter changes a value.
 */
using PortableStorage;
using PortableStorage.Exceptions;
using System.Text;
using System.Text.Json.Serialization;

namespace Meltalor.Extractor.App;

public class LiUserSettings
{
    public enum BroadcastMode
    {
        disabled,
        readOnly,
        full
    }

    public bool sendAnonymousUsage { get; set; } = true;
    public bool autoFindSource { get; set; } = true;
    /// <summary>
    /// Serialized by member name, such as "readOnly", rather than by number; an unset value is the
    /// first member, disabled.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public BroadcastMode broadcastMode { get; set; }
    public bool desStorageSameAsSrcStorage { get; set; }
    public string cultureName { get; set; }
    public int autoExtractInterval { get; set; }
    public bool autoLaunchContentsExplorer { get; set; }
    public bool autoDeleteSourceFiles { get; set; }
    public bool autoLaunchMainWindow { get; set; } = true;
    public bool showDeveloperOptions { get; set; }
    public int testCode { get; set; }
}

public class LiSettings
{
    private Storage _localStorage;

    /// <summary>
    /// Stream name inside the storage; the XML migration source uses a different name,
    /// settings.xml.
    /// </summary>
    private const string _settingsStreamName = "settings.json";

    /// <summary>
    /// Fixed at 2; it is written to the JSON but, having no setter, ignored when read back.
    /// </summary>
    public int wiseFinderSearchLevel => 2;

    public LiUserSettings userSettings { get; set; } = new LiUserSettings();
    public int track_succeeded { get; set; }
    public int track_failed { get; set; }
    public int track_missed { get; set; } 
    public Uri sourceUri { get; set; }
    public Uri destinationUri { get; set; }
    /// <summary>
    /// Each new instance gets a timestamp id, including the one the deserializer creates; a value
    /// stored in the JSON then replaces it.
    /// </summary>
    public string anonymousClientId { get; set; } = generateNewClientId();

    public LiSettings()
    {
    }

    /// <summary>
    /// Only this constructor and load set the storage; the deserializer uses the parameterless one,
    /// so the field is null until load assigns it.
    /// </summary>
    public LiSettings(Storage localStorage)
    {
        _localStorage = localStorage;
    }

    /// <summary>
    /// Serializes the whole object, nested user settings included; the private storage field is not
    /// part of the JSON, and the storage must be set first.
    /// </summary>
    public void save()
    {
        var json = System.Text.Json.JsonSerializer.Serialize(this);
        _localStorage.WriteAllText(_settingsStreamName, json, Encoding.UTF8);
    }

    /// <summary>
    /// Never throws on a missing or unreadable file: a missing stream leads to legacy migration and
    /// any other error keeps the defaults built on the first line.
    /// </summary>
    public static LiSettings load(Storage localStorage)
    {
        LiSettings settings = new LiSettings();
        try
        {
            var json = localStorage.ReadAllText(_settingsStreamName, Encoding.UTF8);
            settings = System.Text.Json.JsonSerializer.Deserialize<LiSettings>(json);
        }
        catch (StorageNotFoundException)
        {
            // Only a missing settings.json triggers migration from settings.xml; other failures
            // fall to the empty catch below and keep the defaults.
            settings = loadLegacy(localStorage);
        }
        catch
        {
        }

        // Attached after deserialization so a later save writes back to the same storage.
        settings._localStorage = localStorage;
        // Covers migrated settings whose XML had no client id, since migration copies the legacy
        // value even when it is null.
        if (string.IsNullOrEmpty(settings.anonymousClientId))
            settings.anonymousClientId = generateNewClientId();

        // An empty culture, including one migrated from XML without a culture attribute, defaults
        // to Persian.
        if (string.IsNullOrEmpty(settings.userSettings.cultureName))
            settings.userSettings.cultureName = "fa";

        // For this one application name, compared ignoring case, Korean overrides any stored
        // culture on every load.
        if (LiApp.appName.Equals("Kkachi", StringComparison.OrdinalIgnoreCase))
            settings.userSettings.cultureName = "ko";

        return settings;
    }

    /// <summary>
    /// Builds settings from settings.xml. If any step throws, the settings are returned as they
    /// stand at that point, so a failure while reading the XML leaves every field at its default.
    /// </summary>
    static LiSettings loadLegacy(Storage localStorage)
    {
        var settings = new LiSettings(localStorage);
        try
        {
            // These two initial values equal the legacy defaults, false and null, so the setters'
            // change checks skip update and no XML write is scheduled.
            var settingsLegacy = new _LiSettingsLegacy(localStorage)
            {
                desStorageSameAsSrcStorage = settings.userSettings.desStorageSameAsSrcStorage,
                destinationUri = settings.destinationUri
            };

            // Reading fills the legacy backing fields directly, bypassing the setters, so loading
            // never schedules a write of settings.xml.
            settingsLegacy.load();
            // Only these fields exist in the legacy format; broadcastMode, autoLaunchMainWindow,
            // showDeveloperOptions and testCode keep their LiUserSettings defaults.
            settings.userSettings.sendAnonymousUsage = settingsLegacy.sendAnonymousUsage;
            settings.userSettings.desStorageSameAsSrcStorage = settingsLegacy.desStorageSameAsSrcStorage;
            settings.userSettings.cultureName = settingsLegacy.cultureName;
            settings.userSettings.autoExtractInterval = settingsLegacy.autoExtractInterval;
            settings.userSettings.autoLaunchContentsExplorer = settingsLegacy.autoLaunchContentsExplorer;
            settings.userSettings.autoDeleteSourceFiles = settingsLegacy.autoDeleteSourceFiles;
            settings.userSettings.autoFindSource = settingsLegacy.autoFindSource;
            settings.anonymousClientId = settingsLegacy.anonymousClientId;
            settings.sourceUri = settingsLegacy.sourceUri;
            settings.destinationUri = settingsLegacy.destinationUri;
            settings.track_succeeded = settingsLegacy.track_succeeded;
            settings.track_failed = settingsLegacy.track_failed;
            settings.track_missed = settingsLegacy.track_missed;
        }
        catch (Exception)
        {
        }

        return settings;
    }

    /// <summary>
    /// Builds a 14-digit id from local time: a 4-digit year, then two digits each for month, day,
    /// hour, minute and second; for example a time of 9:05:03 ends the id with 090503.
    /// </summary>
    static string generateNewClientId()
    {
        DateTime date = DateTime.Now;
        return
            date.Year.ToString("00") +
            date.Month.ToString("00") +
            date.Day.ToString("00") +
            date.Hour.ToString("00") +
            date.Minute.ToString("00") +
            date.Second.ToString("00");
    }
}

/// <summary>
/// Settings kept in the older XML format, now read only for migration. Each property setter stores
/// a changed value and calls update, which writes the whole XML back about 500 ms later; assigning
/// an equal value does nothing.
/// </summary>
public class _LiSettingsLegacy: Meltalor.Core.ILiXmlSerializable
{
    /// <summary>
    /// Every property below follows the same pattern: return early when the value is unchanged,
    /// otherwise store it and schedule a save.
    /// </summary>
    public bool sendAnonymousUsage
    {
        get { return _sendAnonymousUsage; }
        set
        {
            if (_sendAnonymousUsage == value) return;
            _sendAnonymousUsage = value;
            update();
        }
    }

    public int autoExtractInterval
    {
        get { return _autoExtractInterval; }
        set
        {
            if (_autoExtractInterval == value) return;
            _autoExtractInterval = value;
            update();
        }
    }

    public bool autoLaunchContentsExplorer
    {
        get { return _autoLaunchContentsExplorer; }
        set
        {
            if (_autoLaunchContentsExplorer == value) return;
            _autoLaunchContentsExplorer = value;
            update();
        }
    }

    public bool autoDeleteSourceFiles
    {
        get { return _autoDeleteSourceFiles; }
        set
        {
            if (_autoDeleteSourceFiles == value) return;
            _autoDeleteSourceFiles = value;
            update();
        }
    }

    public bool autoFindSource
    {
        get { return _autoFindSource; }
        set
        {
            if (_autoFindSource == value) return;
            _autoFindSource = value;
            update();
        }
    }

    public bool desStorageSameAsSrcStorage
    {
        get { return _desStorageSameAsSrcStorage; }
        set
        {
            if (_desStorageSameAsSrcStorage == value) return;
            _desStorageSameAsSrcStorage = value;
            update();
        }
    }

    public int track_succeeded
    {
        get { return _track_succeeded; }
        set
        {
            if (_track_succeeded == value) return;
            _track_succeeded = value;
            update();
        }
    }

    public int track_failed
    {
        get { return _track_failed; }
        set
        {
            if (_track_failed == value) return;
            _track_failed = value;
            update();
        }
    }

    public int track_missed
    {
        get { return _track_missed; }
        set
        {
            if (_track_missed == value) return;
            _track_missed = value;
            update();
        }
    }

    public Uri sourceUri
    {
        get { return _sourceUri; }
        set
        {
            if (_sourceUri == value) return;
            _sourceUri = value;
            update();
        }
    }

    public Uri destinationUri
    {
        get { return _destinationUri; }
        set
        {
            if (_destinationUri == value) return;
            _destinationUri = value;
            update();
        }
    }

    public string anonymousClientId
    {
        get { return _anonymousClientId; }
        set
        {
            if (_anonymousClientId == value) return;
            _anonymousClientId = value;
            update();
        }
    }

    public string cultureName
    {
        get { return _cultureName; }
        set
        {
            if (_cultureName == value) return;
            _cultureName = value;
            update();
        }
    }

    private readonly Storage _localStorage;
    public readonly string settingsStreamName = "settings.xml";
    /// <summary>
    /// Per-instance flag that lets only one of several pending delayed saves actually write.
    /// </summary>
    private bool isSaved = false;

    // settings
    private bool _sendAnonymousUsage = true;
    private bool _autoFindSource = true;
    private int _autoExtractInterval;
    private bool _autoLaunchContentsExplorer;
    private bool _autoDeleteSourceFiles;
    private bool _desStorageSameAsSrcStorage;
    private int _track_succeeded;
    private int _track_failed;
    private int _track_missed;
    private Uri _sourceUri;
    private Uri _destinationUri;
    private string _anonymousClientId;
    private string _cultureName;

    public _LiSettingsLegacy(PortableStorage.Storage localStorage)
    {
        _localStorage = localStorage;
    }

    public void load()
    {
        // With no settings.xml, every field keeps its initializer value, so two flags default to
        // true and everything else is false, zero or null.
        if (!_localStorage.StreamExists(settingsStreamName))
            return;

        using (var stream = _localStorage.OpenStreamRead(settingsStreamName))
        {
            var doc = System.Xml.Linq.XDocument.Load(stream);
            deserialize(doc.Root);
        }
    }

    /// <summary>
    /// Static, so saves from all legacy instances are serialized through one lock even though each
    /// instance has its own isSaved flag.
    /// </summary>
    static readonly object updateLock = new object();

    /// <summary>
    /// Debounces writes: each change clears isSaved and schedules a check 500 ms later. The first
    /// scheduled task to run after the latest change writes the full state and sets isSaved, so
    /// tasks scheduled by the same burst of changes find it set and skip, e.g. three setters in
    /// quick succession produce one write.
    /// </summary>
    void update()
    {
        lock (updateLock)
            isSaved = false;

        System.Threading.Tasks.Task.Delay(500).ContinueWith((x) =>
        {
            lock (updateLock)
            {
                if (isSaved) return;
                isSaved = true;

                // Starts from an empty root element each time, so the file always holds exactly
                // the current fields and nothing stale.
                var doc = System.Xml.Linq.XDocument.Parse("<?xml version='1.0' encoding='utf-8' ?><liSettings/>");
                serialize(doc.Root);

                using (var stream = _localStorage.CreateStream(settingsStreamName, false))
                {
                    doc.Save(stream);
                }
            }
        });
    }

    /// <summary>
    /// Writes every field as an attribute of the given element; the Uri and culture attributes are
    /// skipped when null.
    /// </summary>
    public void serialize(System.Xml.Linq.XElement element)
    {
        if (sourceUri != null)
            element.SetAttributeValue("sourceUri", sourceUri);
        if (destinationUri != null)
            element.SetAttributeValue("destinationUri", destinationUri);

        if (cultureName != null)
            element.SetAttributeValue("cultureName", cultureName);

        element.SetAttributeValue("autoExtractInterval", autoExtractInterval);
        // Written unconditionally; XElement.SetAttributeValue removes the attribute rather than
        // writing one when the value is null.
        element.SetAttributeValue("anonymousClientId", anonymousClientId);
        element.SetAttributeValue("sendAnonymousUsage", sendAnonymousUsage);
        element.SetAttributeValue("autoLaunchContentsExplorer", autoLaunchContentsExplorer);
        element.SetAttributeValue("autoDeleteSourceFiles", autoDeleteSourceFiles);
        element.SetAttributeValue("desStorageSameAsSrcStorage", desStorageSameAsSrcStorage);
        element.SetAttributeValue("autoFindSource", autoFindSource);
        element.SetAttributeValue("track_succeeded", track_succeeded);
        element.SetAttributeValue("track_missed", track_missed);
        element.SetAttributeValue("track_failed", track_failed);
    }

    /// <summary>
    /// Sets backing fields directly so no save is triggered. Missing attributes leave the current
    /// values, and a bool or int that fails to parse is ignored, but a malformed Uri throws out of
    /// this method.
    /// </summary>
    public void deserialize(System.Xml.Linq.XElement element)
    {
        var attr = element.Attribute("sourceUri");
        if (attr != null)
            _sourceUri = new Uri(attr.Value);

        attr = element.Attribute("destinationUri");
        if (attr != null)
            _destinationUri = new Uri(attr.Value);

        attr = element.Attribute("cultureName");
        if (attr != null)
            _cultureName = attr.Value;

        attr = element.Attribute("anonymousClientId");
        if (attr != null)
            _anonymousClientId = attr.Value;

        attr = element.Attribute("sendAnonymousUsage");
        if (attr != null)
        {
            try
            {
                _sendAnonymousUsage = bool.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("autoExtractInterval");
        if (attr != null)
        {
            try
            {
                _autoExtractInterval = int.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("autoLaunchContentsExplorer");
        if (attr != null)
        {
            try
            {
                _autoLaunchContentsExplorer = bool.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("autoDeleteSourceFiles");
        if (attr != null)
        {
            try
            {
                _autoDeleteSourceFiles = bool.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("desStorageSameAsSrcStorage");
        if (attr != null)
        {
            try
            {
                _desStorageSameAsSrcStorage = bool.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("autoFindSource");
        if (attr != null)
        {
            try
            {
                _autoFindSource = bool.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("track_succeeded");
        if (attr != null)
        {
            try
            {
                _track_succeeded = int.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("track_failed");
        if (attr != null)
        {
            try
            {
                _track_failed = int.Parse(attr.Value);
            }
            catch { }
        }

        attr = element.Attribute("track_missed");
        if (attr != null)
        {
            try
            {
                _track_missed = int.Parse(attr.Value);
            }
            catch { }
        }

        // attr still holds the track_missed lookup, so the missedRunCount attribute is used only
        // when track_missed is absent.
        if (attr == null)
        {
            attr = element.Attribute("missedRunCount");
            if (attr != null)
            {
                try
                {
                    _track_missed = int.Parse(attr.Value);
                }
                catch { }
            }
        }
    }
}
