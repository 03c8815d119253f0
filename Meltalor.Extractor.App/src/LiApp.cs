using Meltalor.Core;
using Meltalor.Extractor.Stat;
using Meltalor.LocalWebServer;
using Microsoft.Extensions.Logging;
using PortableStorage;
using PortableStorage.Exceptions;
using PortableStorage.Providers;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Resources;
using System.Threading;
using System.Threading.Tasks;
using Meltalor.ContentExplorer;
using Meltalor.Core.Logging;
using DirectSp;
using Ga4.Ga4Tracking;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

using System.Text.RegularExpressions;
using System.Text.Json;

namespace Meltalor.Extractor.App
{
    public class LiApp : IDisposable, ILiApi
    {
        public event EventHandler? ProgressValueChanged;
        public event EventHandler? IsStartedChanged;

        public static readonly string googleExtractorTrackId = "<GA4_EXTRACTOR_MEASUREMENT_ID>";
        public static readonly string googleContentTrackId = "<GA4_CONTENT_MEASUREMENT_ID>";

        public static string ChannelName => appName;
        public static string GoogleTrackAppName => appName + "UI";

        public static LiApp? Current { get; private set; }
        private const string logStreamName = "log.txt";


        private string DefDestStorageName => appName + "Files";
        public static string appName = "Toosheh";
        public Ga4Tracker BackpackTracker { get; set; } = default!;
        public Ga4Tracker ExtractorTracker { get; set; } = default!;

        public ExtractResultTracker Tracker { get; private set; } = default!;
		public LiSettings Settings { get; }
        public ILiAppProvider Provider { get; }
        internal ResourceManager ResourceManager { get; }
        private LiContentExplorer ContentExplorer { get => _contentExplorer ?? throw new Exception("Destination is not set!"); set => _contentExplorer = value; }
        private StorageRoot AppStorage { get; set; } = default!;

        private LocalWebServer.LiWebServer _webServer;
        private readonly LiHostFinder? _hostFinder;
        private readonly LiJump? _jump;
        private LiContentExplorer? _contentExplorer;
        private Stream? _extractLogStream;
        private Stream? _extractLogStreamMem;
        private readonly ILogger _applogger;
        private bool _disposedValue;
        private LiExtractorRuntimeStat? _lastRuntimeStat = new LiExtractorRuntimeStat();
        private int _progressValue;
        private bool _isStarted;
        private System.Threading.Timer _trackerTimer = default!;
        private bool _isRunActionSent = false;
        private LiExtractor? _extractor;

        private string StatusMessage => IsStarted ? GetString(LiStringId.status_working) : GetString(LiStringId.status_ready);
        public LiExtractStat? StatExtractor { get; private set; }
        public DateTime? StartTime { get; private set; }

        public LiExtractStat? statSummary
        {
            get
            {
                CheckFullNetworkAccess();
                return StatExtractor;
            }
        }

        LiApp(ILiAppProvider provider)
        {
            Current = this;
            Provider = provider;
            _applogger = CreateAppLogger();
            Settings = LiSettings.load(provider.localStorage);
			ResourceManager = new ResourceManager("Meltalor.Extractor.App.Resources.Resource", typeof(LiApp).GetTypeInfo().Assembly);
            LiModule.init(provider);
            InitTracker();

            if (!IsStorageAvailable(Settings.destinationUri))
                Settings.destinationUri = DefaultDestinationUri;

            _webServer = new LocalWebServer.LiWebServer(new LWebServerOptions
            {
                ContentStorage = AppStorage,
                TargetObject = this,
                TargetType = typeof(ILiApi),
                SpaStorage = ZipStorgeProvider.CreateStorage(new MemoryStream((byte[])(ResourceManager.GetObject("ui2") ?? Array.Empty<byte>()))),
                WorkspaceFolderPath = System.Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ListenToPublic = Settings.userSettings.broadcastMode == LiUserSettings.BroadcastMode.readOnly ||
                                 Settings.userSettings.broadcastMode == LiUserSettings.BroadcastMode.full,
                AppVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "",
                Tracker = ExtractorTracker
            });
            _webServer.start();

            if (provider.is_createHostFinder_supported)
            {
                _hostFinder = provider.createHostFinder();
				_hostFinder.init(provider.machineName, _webServer.portNumber);
				_hostFinder.is_discoverable = Settings.userSettings.broadcastMode == LiUserSettings.BroadcastMode.readOnly ||
											  Settings.userSettings.broadcastMode == LiUserSettings.BroadcastMode.full;
            }

            _jump = provider.jump_filePath != null ? new LiJump(provider.jump_filePath, Settings.anonymousClientId) : null;
            InitStorage(DestinationUri, false);
		}

		private bool IsStorageAvailable(Uri? uri)
		{
            try
            {
				if (uri == null)
					return false;

				using var rootStorage = Provider.openStorageByUri(uri, true);
				return rootStorage.Entries != null;
			}
            catch
            { 
                return false;
            }
		}

		public void refreshStorage()
	    {
			ContentExplorer.ClearCache();
		}

		private Uri DefaultDestinationUri => Provider.defaultDestinationUri;

		public void LaunchAppInExternalBrowser()
        {
            Provider.launchBrowser(_webServer.serverAddressLocal);
        }

        private ILogger CreateAppLogger()
        {
            using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
            return new Logger<LiApp>(loggerFactory);
        }

        private ILogger CreateExtractorLogger()
        {
            _extractLogStream = new PortableStorage.BufferedStream(AppStorage.CreateStream(logStreamName, StreamShare.ReadWrite), 4096, leaveOpen: false);
            _extractLogStreamMem = new MemoryStream();

			using var loggerFactory = LoggerFactory.Create(builder =>
			{
                if (!Provider.is_mobile)
			        builder.AddConsole();
				builder.AddProvider(new LiStreamLoggerProvider(_extractLogStream));
				builder.AddProvider(new LiStreamLoggerProvider(_extractLogStreamMem));
			});

            return new Logger<LiExtractor>(loggerFactory);
		}

        protected virtual void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                _disposedValue = true;

                if (disposing)
                {
                    _trackerTimer.Dispose();

                    try
                    {
                        cancel();

                        Settings.save();
                        _hostFinder?.Dispose();
                        Tracker.PendingEvent.Signal();
                        Tracker.PendingEvent.Wait(20000);
                        _extractor?.Dispose();
                        _contentExplorer?.Dispose();
                        _extractLogStream?.Dispose();
                        _extractLogStreamMem?.Dispose();
                        _webServer?.Dispose();
                        Current = null;
                    }catch 
                    { }
                }
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }
        public static bool IsDebug =>
#if DEBUG
            true;
#else
            false;
#endif
        public CultureInfo Culture => new CultureInfo(Settings.userSettings.cultureName);

        public static Version AssemblyVersion
        {
            get
            {
                return new AssemblyName(typeof(LiApp).GetTypeInfo().Assembly.FullName!).Version!;
            }
        }

        public int ProgressValue
        {
            get => _progressValue;
            set
            {
                if (ProgressValue == value) return;
                _progressValue = value;
                ProgressValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string? SourceName
        {
            get
            {
                if (Settings.sourceUri != null)
                    return Provider.getDisplayTextForUri(Settings.sourceUri);

                if (Settings.userSettings.autoFindSource && appFeatures.is_autoFindSource_supported)
                    return GetString(LiStringId.autoFindSource);

                return null;
            }
        }
        private string? DestinationName
        {
            get
            {
                if (Settings.userSettings.desStorageSameAsSrcStorage)
                    return GetString(LiStringId.desUriSameAsSource);

                if (DestinationUri == null)
                    return null;

                return Provider.getDisplayTextForUri(DestinationUri);
            }
        }
        public long destinationFreeSpace
        {
            get
            {
                try
                {
                    CheckFullNetworkAccess();
                    using var s = Provider.openStorageByUri(DestinationUri!);
                    return s.GetFreeSpace();
                }
                catch
                {
                }

                return 0;
            }
        }

        public Uri? DestinationUri
        {
            get
            {
                if (Settings.userSettings.desStorageSameAsSrcStorage)
                    return SourceUri;

                return Settings.destinationUri;
            }
            set
            {
                if (DestinationUri == value) return;
                Settings.userSettings.desStorageSameAsSrcStorage = false;
                InitStorage(value, true);
                Settings.destinationUri = AppStorage?.Uri;
                Settings.save();
            }
        }

        public void autoFindDestination()
        {
            CheckFullNetworkAccess();
            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));
            DestinationUri = DefaultDestinationUri;
            Settings.userSettings.desStorageSameAsSrcStorage = false;
        }

        public bool IsStarted
        {
            get => _isStarted;
            private set
            {
                if (_isStarted == value) return;
                _isStarted = value;
                IsStartedChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public Uri? SourceUri
        {
            get => Settings.sourceUri;
            set
            {
                if (Settings.sourceUri == value) return;
                Settings.sourceUri = value;
                Settings.save();
            }
        }

        void CheckAndPromptFinderResult(LiWiseTsFileFinder finder, ILogger? logger = null)
        {
            if (finder.recommendedStorage != null)
                return;

            if (finder.mpegEntries.Count > 0)
                throw new LiAppException(GetString(LiStringId.msg_setTsFormat));

            if (finder.tsRootEntries.Count > 0)
            {
                logger?.LogWarning(GetString(LiStringId.msg_foundSomeTsFiles));
            }
            else
            {
                throw new LiAppException(GetString(LiStringId.msg_couldntFindAppTs));
            }
        }

        void InitTracker()
        {
            ExtractorTracker = new Ga4Tracker
            {
                MeasurementId = googleExtractorTrackId,
                ApiSecret = "",
                ClientId = Settings.anonymousClientId,
                SessionId = Environment.TickCount.ToString(),
                IsAdminDebugView = false
            };

            BackpackTracker = new Ga4Tracker
            {
                MeasurementId = googleContentTrackId,
                ApiSecret = "",
                ClientId = Settings.anonymousClientId,
                SessionId = Environment.TickCount.ToString(),
                IsAdminDebugView = false
            };

            Tracker = new ExtractResultTracker(ExtractorTracker);

            _trackerTimer = new Timer(TrackerTimerTask, 0, TimeSpan.Zero, TimeSpan.FromMinutes(20));
            ExtractorTracker.IsEnabled = BackpackTracker.IsEnabled = !IsDebug && Settings.userSettings.sendAnonymousUsage == true;
		}

        private void TrackerTimerTask(object? state)
        {
		}

		public string GetString(LiStringId stringId)
		{
			return GetString(stringId.ToString(), Culture);
		}

		private string? GetString(string stringId, CultureInfo culture)
		{
            var text = ResourceManager.GetString(stringId, culture);
            if (string.IsNullOrEmpty(text))
                text = ResourceManager.GetString(stringId, new CultureInfo("en"));

            if (text != null && stringId != "appTitle")
            {
                text = text.Replace("@(appTitle)", Title);
                text = text.Replace("@(appName)", appName);
            }

            return text;
        }

        public static bool IsInit => Current != null;

        public static void Init(ILiAppProvider provider)
        {
            if (Current != null)
                return;

            Current = new LiApp(provider);
        }
		public void reportLog()
		{
            BlockNetworkAccess();

			if (!appFeatures.is_reportLog_supported)
				throw new NotSupportedException();

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

			var file = AppStorage.GetStreamEntry(logStreamName);
			Provider.sendEmail(GetString(LiStringId.email_log_subject),
				               GetString(LiStringId.email_log_body),
				               file,
				               new[] { GetString(LiStringId.email_log_address) });
		}

		public void selectContentItemInExplorer(string path)
		{
            BlockNetworkAccess();
			if (!appFeatures.is_selectContentItemInExplorer_supported)
				throw new NotSupportedException();

            path = path != null ? PathUtil.RemoveLastSeparator(path) : path;
            Uri uri = string.IsNullOrEmpty(path) ? ContentExplorer.storage.Uri: ContentExplorer.storage.GetEntry(path).Uri;
			Tracker.TrackAction("contentsExplorer_btn");
			Provider.openStorageUriByShell(uri);
		}

        private string? TrackStatus { get; set; }
        public long destinationSize
        {
            get
            {
                try
                {
					return AppStorage.GetSize();
				}
                catch
                { 
                }

                return 0;
            }
        }

        private async Task TrackRunAction()
        {
            var userAgent = DirectSp.DirectSpContext.Current?.UserAgent;
            if (_isRunActionSent || userAgent == null)
                return;

            try
            {
                _isRunActionSent = true;
                UpdateTrackerUserAgent(userAgent);

                var tagEvent = new Ga4TagEvent
                {
                    IsFirstVisit = Settings.track_succeeded == 0,
                    EventName = Ga4TagEvents.SessionStart,
                    Properties = new Dictionary<string, object>()
                    {
                        { "run_missed_group", "n" + Settings.track_missed },
                        { "run_missed", Settings.track_missed },
                        { "run_total", Settings.track_succeeded + Settings.track_failed }
                    }
                };

                await ExtractorTracker.Track(tagEvent, new Dictionary<string, object>()
                {
                    { "client_version", AssemblyVersion.ToString(3) },
                    { "install_time", ExtractorTracker.ClientId }
                });

                Settings.track_missed = 0;
                Settings.track_succeeded++;
                TrackStatus = "succeeded";
            }
            catch
            {
                Settings.track_missed++;
                Settings.track_failed++;
                TrackStatus = "failed";
            }
        }

        public string? checkNewVersion(bool installNewer)
        {
			if (DestinationUri == null)
				return null;

			var rootStorage = AppStorage;
            if (!rootStorage.StorageExists("Updates"))
                return null;

            var updatesStorage = rootStorage.OpenStorage("Updates");
            var curVersion = AssemblyVersion;
            var entry = LiExtractorUtil.findLatestVersion(updatesStorage, Provider.packageExtenstions.Select(x => "*" + appName + "*." + x), curVersion);

            if (entry == null)
                return null;

            curVersion = LiExtractorUtil.findVersionInFileName(entry.Name!)!;
            if (installNewer)
            {
                BlockNetworkAccess();
                if (!Provider.is_installPackageSupported)
                    throw new NotSupportedException(GetString(LiStringId.msg_foundNewVersionInstallNotSupported));

                Provider.installPackage(entry);
                return curVersion!.ToString();
            }

            return curVersion!.ToString();
        }

        public LiLatestVersion? OnlineVersion { get; private set; }

		public Task<LiLatestVersion?> CheckNewVersionTask { get; private set; } = default!;
		public Task<LiLatestVersion?> checkNewVersionOnline()
		{
			CheckNewVersionTask = checkNewVersionOnlineInternal();
			return CheckNewVersionTask;
		}

		public async Task<LiLatestVersion?> checkNewVersionOnlineInternal()
		{
			try
			{
				var uri = Provider.latestPackageInfoUri;
				using var httpClient = new HttpClient();
				var json = await httpClient.GetStringAsync(uri);
                
				var latestInfo = System.Text.Json.JsonSerializer.Deserialize<LiLatestVersion>(json)!;
				latestInfo.isNewVersionAvailable = System.Version.Parse(latestInfo.latestVersion) > AssemblyVersion;
                latestInfo.curVersion = AssemblyVersion.ToString();

                OnlineVersion = latestInfo;
				return latestInfo;
			}
            catch
            { 
                return null;
            }
		}

		public void selectSource(string? path = null)
        {
            BlockNetworkAccess();
            if (!String.IsNullOrEmpty(path))
            {
                SourceUri = new Uri(new Uri(path).AbsoluteUri);
                return;
            }

            if (!appFeatures.is_selectSource_supported)
                throw new NotSupportedException("selectSource");

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

			Provider.selectSource();
            Settings.userSettings.autoFindSource = false;
			Tracker.TrackAction("source_btn");
		}

        private void BlockNetworkAccess()
        {
            if (!appState.is_localRequest)
                throw new Exception(GetString(LiStringId.msg_notAvailableOnRemote));
        }
        private void CheckFullNetworkAccess()
        {
            if (!appState.is_localRequest && Settings.userSettings.broadcastMode != LiUserSettings.BroadcastMode.full)
                throw new Exception(GetString(LiStringId.msg_notAvailableOnRemote));
        }

        public void selectSourceAuto()
        {
            CheckFullNetworkAccess();
            if (!appFeatures.is_autoFindSource_supported)
                throw new NotSupportedException("autoFindSource");

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

			Tracker.TrackAction("autoFind_btn");
			var autoFoundSrc = AutoFindSourceImpl();
			if (autoFoundSrc != null)
				SourceUri = autoFoundSrc;
		}

        private Uri? AutoFindSourceImpl()
        {
            var removableStorageUris = Provider.removableStorageUris;
            if (removableStorageUris.Length == 0)
                throw new LiAppException(GetString(LiStringId.msg_noRemovableStorage));

            var finder = new LiWiseTsFileFinder(_applogger, appName);

			foreach (var uri in removableStorageUris)
			{
				if (finder.start(Provider.openStorageByUri(uri), Settings.wiseFinderSearchLevel))
					break;
			}
			CheckAndPromptFinderResult(finder);

            // TS files at a drive's root pass the check when nothing is recommended; their drive is the source.
            return finder.recommendedStorage?.Uri ?? finder.tsRootEntries[0].Parent.Uri;
        }

		public void selectDestination(string? path = null)
		{
			BlockNetworkAccess();
			if (!String.IsNullOrEmpty(path))
			{
				DestinationUri = new Uri(path);
				return;
			}

			if (!appFeatures.is_selectDestination_supported)
                throw new NotSupportedException("selectDestination");

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

			Provider.selectDestination();
			Tracker.TrackAction("destination_btn");
		}

		public void SelectDestinationInSource()
        {
            if (!appFeatures.is_selectDestinationInSource_supported)
                throw new NotSupportedException("selectDestination");

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

			DestinationUri = SourceUri;
            Settings.userSettings.desStorageSameAsSrcStorage = false;
			Tracker.TrackAction("selectDestinationInSource_btn");
		}

		public void selectDestinationInDevice()
		{
			CheckFullNetworkAccess();

            if (!appFeatures.is_selectDestinationInDevice_supported)
                throw new NotSupportedException("selectDestination");

            if (IsStarted)
                throw new LiAppException(GetString(LiStringId.msg_cantPerformOnWorking));

            DestinationUri = DefaultDestinationUri;
            Settings.userSettings.desStorageSameAsSrcStorage = false;
			Tracker.TrackAction("selectDestinationInDevice_btn");
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		public void start()
        {
            CheckFullNetworkAccess();

            if (IsStarted)
                return;

            Tracker.TrackAction("start_btn");
            StatExtractor = null;
            StartTime = DateTime.Now;
            _lastRuntimeStat = null;
            ProgressValue = 0;

            if (SourceUri == null || Settings.userSettings.autoFindSource)
            {
                if (appFeatures.is_autoFindSource_supported)
                {
				    Tracker.TrackAction(Settings.userSettings.autoFindSource ? "autoFind" : "autoFind_auto");
				    SourceUri = AutoFindSourceImpl();
					if (SourceUri == null){
						Tracker.TrackError("start", "sourceUri is null");
						return;
					}
				}
			}

            if (SourceUri == null)
            {
                Tracker.TrackError("start", "sourceUri has not been set");
                throw new LiAppException(GetString(LiStringId.msg_noSrcStorage));
            }

            if (DestinationUri == null)
            {
                Tracker.TrackError("start", "destinationUri has not been set");
                throw new LiAppException(GetString(LiStringId.msg_noDesStorage));
            }

            AppStorage.Dispose();
            AppStorage = null!;
            InitStorage(DestinationUri, true);

            IsStarted = true;
            Task.Factory.StartNew(() => StartTask(AppStorage), TaskCreationOptions.LongRunning);
        }

        private void StartTask(Storage desStorage)
        {
            ILogger? extractorLogger = null;

            try
            {
                extractorLogger = CreateExtractorLogger();
                extractorLogger.LogInformation($"App Version: {AssemblyVersion.ToString(3)}");
                extractorLogger.LogInformation($"UserAgent: {ExtractorTracker.UserAgent}");

                extractorLogger.LogInformation("Listing TS stream ...");
                using var tsStorage = Provider.openStorageByUri(SourceUri!);
                tsStorage.ClearCache(true);

                var finder = new LiWiseTsFileFinder(_applogger, appName);
                finder.start(tsStorage, Settings.wiseFinderSearchLevel);
                CheckAndPromptFinderResult(finder, extractorLogger);

                var streamEntries = finder.tsEntries.ToArray();
                if (streamEntries.Length == 0)
                    streamEntries= finder.tsRootEntries.ToArray();
                StatExtractor = StartTaskImp(extractorLogger, streamEntries, desStorage);
                Tracker.TrackStat(StatExtractor);

                if (StatExtractor.newCorruptedTsFileCount > 0 || StatExtractor.oldCorruptedTsFileCount > 0)
					throw new LiAppException(GetString(LiStringId.msg_someFilesCorrupted));

				if (StatExtractor.tsStreamStats.Count == 0)
					throw new LiAppException(GetString(LiStringId.msg_couldntFindAnyTS));

				if (Settings.userSettings.autoLaunchContentsExplorer && Provider.is_openStorageUriByShellSupported)
                    Provider.openStorageUriByShell(DestinationUri!);
            }
            catch (OperationCanceledException)
            {
                Tracker.TrackAction("cancel");
                extractorLogger?.LogError(GetString(LiStringId.msg_userHasCanceledOperation));
            }
		    catch (StorageNotEnoughSpaceException ex)
            {
                Tracker.TrackError("start", ex.Message);
				var msg = string.Format(GetString(LiStringId.msg_notEnoughSpace), (ex.MinSpace / 1000000).ToString() + " MB");
			    extractorLogger?.LogError(msg);
            }
            catch (LiAppException ex)
            {
                Tracker.TrackError("start", ex.Message);
                extractorLogger?.LogError(ex.Message);
            }
            catch (Exception ex)
            {
				Tracker.TrackError("start", ex.Message);
				extractorLogger?.LogError(ex.ToString());
            }
            finally
            {
                var logStream = _extractLogStream;
                if (logStream != null)
                {
                    lock (logStream)
                    {
                        _extractLogStream?.Flush();
                        _extractLogStream?.Dispose();
                        _extractLogStream = null;
                    }
                }

                IsStarted = false;
            }
        }

        private LiExtractStat StartTaskImp(ILogger extractorLogger, StorageEntry[] tsStorageEntries, Storage desStorage)
        {
            extractorLogger.LogInformation("Extraction has been started...");
            var extractStartTime = DateTime.Now;

            try
            {
                _extractor = new LiExtractor(extractorLogger, tsStorageEntries, desStorage, 0)
                {
                    autoDeleteSourceStreams = Settings.userSettings.autoDeleteSourceFiles
                };
                _extractor.progressValueChanged += delegate (int value)
                {
                    ProgressValue = value;
                };

                if (tsStorageEntries.Length > 0)
					Tracker.TrackAction("extract_begin", tsStorageEntries.Length.ToString());

				_extractor.start();
                if (_extractor.stat.tsStreamStats.Count == 0)
                    throw new LiAppException("Could not find any TS!");

                extractorLogger.LogInformation("Files have been extracted into:\n\r   \"{desUriLocalPath}\"",desStorage.Uri.LocalPath);
                extractorLogger.LogInformation("Extraction has been finished.");

				if (tsStorageEntries.Length > 0)
					Tracker.Ga4Tracker.Track(new Ga4TagEvent
					{
						EventName = "extract_end",
						Properties = new Dictionary<string, object>() { { "event_value", (long)(DateTime.Now - extractStartTime).TotalSeconds }, { "duration", (long)(DateTime.Now - extractStartTime).TotalSeconds } }
                    });

                return _extractor.stat;
            }
            finally
            {
                _lastRuntimeStat = _extractor?.runtimeStat;
                _extractor?.Dispose();
                _extractor = null;
            }
        }

        public string Title => GetString(LiStringId.appTitle)!;

        public void cancel()
        {
            CheckFullNetworkAccess();

            if (!IsStarted)
                return;

            _extractor?.cancel();
        }
        public LiHostInfo[] discoverHosts()
        {
            CheckFullNetworkAccess();
			if (_hostFinder == null)
                throw new NotSupportedException();

			return _hostFinder.search();
        }

        public void share(string url)
		{
			BlockNetworkAccess();

			if (!appFeatures.is_share_supported)
				throw new NotSupportedException();
		}

        public LiUserSettings? get_userSettings()
        {
            return Settings.userSettings;
        }
        public void set_userSettings(object value)
        {
            CheckFullNetworkAccess();
            
            var userSetting = JsonSerializer.Deserialize<JsonElement>((string)value);

            if (userSetting.TryGetProperty("autoDeleteSourceFiles", out var propAutoDeleteSourceFiles))
                Settings.userSettings.autoDeleteSourceFiles = propAutoDeleteSourceFiles.GetBoolean();

            if (userSetting.TryGetProperty("autoExtractInterval", out var propAutoExtractInterval))
                Settings.userSettings.autoExtractInterval = propAutoExtractInterval.GetInt32();

            if (userSetting.TryGetProperty("autoFindSource", out var propAutoFindSource))
                Settings.userSettings.autoFindSource = propAutoFindSource.GetBoolean();

            if (userSetting.TryGetProperty("autoLaunchContentsExplorer", out var propAutoLaunchContentsExplorer))
                Settings.userSettings.autoLaunchContentsExplorer = propAutoLaunchContentsExplorer.GetBoolean();

            if (userSetting.TryGetProperty("autoLaunchMainWindow", out var propAutoLaunchMainWindow))
                Settings.userSettings.autoLaunchMainWindow = propAutoLaunchMainWindow.GetBoolean();

            if (userSetting.TryGetProperty("cultureName", out var propCultureName))
                Settings.userSettings.cultureName = propCultureName.GetString();

            if (userSetting.TryGetProperty("desStorageSameAsSrcStorage", out var propDesStorageSameAsSrcStorage))
                Settings.userSettings.desStorageSameAsSrcStorage = propDesStorageSameAsSrcStorage.GetBoolean();

            if (userSetting.TryGetProperty("broadcastMode", out var propBroadcastMode))
                this.BroadcastMode = Enum.Parse<LiUserSettings.BroadcastMode>(propBroadcastMode.GetString()??"disabled");

            if (userSetting.TryGetProperty("sendAnonymousUsage", out var propSendAnonymousUsage))
                this.SendAnonymousUsage = propSendAnonymousUsage.GetBoolean();

            if (userSetting.TryGetProperty("testCode", out var testCode))
                Settings.userSettings.testCode = testCode.GetInt32();

            if (userSetting.TryGetProperty("showDeveloperOptions", out var showDeveloperOptions))
                Settings.userSettings.showDeveloperOptions = showDeveloperOptions.GetBoolean();

		    Settings.save();
        }

        public bool SendAnonymousUsage
        {
            get => Settings.userSettings.sendAnonymousUsage;
            set
            {
                Settings.userSettings.sendAnonymousUsage = value;
                BackpackTracker.IsEnabled = value;
                ExtractorTracker.IsEnabled = value;
            }
        }
        private void UpdateTrackerUserAgent(String userAgent)
        {
            if (Provider.systemUserAgent != null)
            {
                Regex rx = new Regex("\\(.+?\\)");
                userAgent = rx.Replace(userAgent, $"({Provider.systemUserAgent})", 1);
            }

            BackpackTracker.UserAgent = userAgent;
			ExtractorTracker.UserAgent = userAgent;
		}

		public LiUserSettings.BroadcastMode BroadcastMode
        {
			get => Settings.userSettings.broadcastMode;
			set
			{
				Settings.userSettings.broadcastMode = value;
				bool isBroadcasting = value == LiUserSettings.BroadcastMode.readOnly ||
									  value == LiUserSettings.BroadcastMode.full;

				if (_webServer.isBroadcasting != isBroadcasting)
				{
					_webServer.isBroadcasting = isBroadcasting;
					_webServer.restart();
				}

				if (Provider.is_createHostFinder_supported)
					_hostFinder!.is_discoverable = isBroadcasting;
			}
		}

        public LiExtractionStatus getExtractionStatus(string? logPosition)
        {
			CheckFullNetworkAccess();
            var log = GetExtractionLog(logPosition, out var nextLogPosition, out var isNewLog);

            return new LiExtractionStatus
            {
                appState = appState, 
                runtimeStat = _extractor?.runtimeStat ?? _lastRuntimeStat,
                stat = StatExtractor,
                logPosition = nextLogPosition,
                log = log,
                isNewLog = isNewLog
            };
        }

        private string GetExtractionLog(string? logPosition, out string nextLogPosition, out bool isNewLog)
        {
            if(string.IsNullOrEmpty(logPosition))
                logPosition = "-";

            var logPositionParts = logPosition.Split('-');
            if(logPositionParts.Length!=2)
                throw new ArgumentException("", nameof(logPosition));

            var logStartTime = logPositionParts[0];
            var logOffset = logPositionParts[1];
            var startTime = StartTime.HasValue ? StartTime.Value.Ticks.ToString() : "";
            isNewLog = startTime != logStartTime || logOffset == "";
            if(isNewLog)
                logOffset = "0";

            if(logOffset != "EOF")
            {
                var log = GetExtractionLog(long.Parse(logOffset), out var nextLogOffset);
                nextLogPosition = startTime;
                nextLogPosition += "-";
                nextLogPosition += IsStarted ? nextLogOffset.ToString() : "EOF";
                return log;
            }

            nextLogPosition = logPosition;
            return "";
        }

        private string GetExtractionLog(long logOffset, out long nextLogOffset)
        {
            Stream? logStream = null;
            bool isMemStream = _extractLogStreamMem != null;

            try
            {
                logStream = isMemStream? _extractLogStreamMem: AppStorage.OpenStreamRead(logStreamName);
                lock (logStream)
                {
                    var backupPosition = logStream.Position;
                    logStream.Position = logOffset;
                    logStream.ReadByte();
                    logStream.Position = logOffset;
                    string log = new StreamReader(logStream).ReadToEnd();
                    nextLogOffset = logStream.Position;
                    logStream.Position = backupPosition;
                    return log;
                }

            }
            finally
            {
                if(!isMemStream)
                    logStream?.Dispose();
            }
        }

        public LiContentItem? getContentItem(string path, string remoteUri, string remoteViewMode)
		{
            return ProcessContentItem(path, remoteUri, Enum.Parse<RemoteViewMode>(remoteViewMode), false);
        }

		public void syncDowload(string path, string remoteUrl)
		{
            CheckFullNetworkAccess();
			ProcessContentItem(path, remoteUrl, RemoteViewMode.cacheAndFetch, true);
		}

		public void syncStop(string path)
		{
            CheckFullNetworkAccess();
            ContentExplorer.syncStop(path);
		}

		public void syncCancel(string path)
		{
            CheckFullNetworkAccess();
			ContentExplorer.syncCancel(path);
		}

		LiContentItem? ProcessContentItem(string path, string remoteUri, RemoteViewMode remoteViewMode, bool syncMode)
		{
			if (remoteUri == "*" && Settings.userSettings.testCode == 1)
                remoteUri = "https://catalog.example/packs/root/catalogTest.json";
            else if (remoteUri == "*")
                remoteUri = "https://catalog.example/packs/root/catalog2.json";

            var bpacksPath = "/bpacks";
            var relPath = path?.IndexOf(bpacksPath, StringComparison.OrdinalIgnoreCase) == 0 ? path.Substring(bpacksPath.Length) : null;

            if (!ContentExplorer.storage.EntryExists(bpacksPath))
                ContentExplorer.storage.CreateStorage(bpacksPath, true);

			if (syncMode)
			{
				ContentExplorer.syncDowload(path, remoteUri, relPath);
				return null;
			}
			
            return ContentExplorer.getContentItem(path, remoteUri, relPath, remoteViewMode, 1);
        }

        public void deleteContentItem(string path)
        {
            CheckFullNetworkAccess();

            ContentExplorer.deleteStoragePath(path);
        }

        public void exit()
        {
            CheckFullNetworkAccess();
            Provider.exit();
		}

        public LiAppState appState=>new LiAppState
        {
            sourceName = SourceName,
            destinationName = DestinationName,
            is_extracting = IsStarted,
            progressValue = ProgressValue,
            userSettings = Settings.userSettings,
            statusMessage = StatusMessage,
            trackStatus =  TrackStatus,
            track_missed = Settings.track_missed,
            is_localRequest = DirectSp.DirectSpContext.Current?.IsLocalRequest ?? true,
            is_readableDestinationUri = AppStorage != null,
            is_jumpStarted = _jump?.isStarted ?? false,
            jump_statusMessage = _jump?.statusMessage,
        };
        public LiAppFeatures appFeatures
        {
            get
            {
                TrackRunAction();

                return new LiAppFeatures
                {
                    is_jump_supported = _jump != null,

					is_selectSource_supported = Provider.is_selectSourceSupported,
                    is_autoFindSource_supported = Provider.is_removableStorageUrisSupported,

                    is_selectDestination_supported = Provider.is_selectDestinationSupported,
                    is_selectDestinationInSource_supported = true,

                    is_reportLog_supported = Provider.is_sendEmailSupported,
                    is_selectContentItemInExplorer_supported = Provider.is_openStorageUriByShellSupported,
                    is_usbDrive_supported = Provider.is_UsbDriveSupported,

                    is_share_supported = Provider.is_shareSupported,
                    is_installPackageSupported = Provider.is_installPackageSupported,
					isMobile = Provider.is_mobile,
                    isBeta = Provider.is_beta,
                    isDebug = IsDebug,
                    isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux),
                    isWindows = RuntimeInformation.IsOSPlatform(OSPlatform.Windows),
                    title = Title,
                    version = AssemblyVersion.ToString(3),
                    hostAddresses = _webServer.serverAddresses.Select(x => x.AbsoluteUri).ToArray(),
					hostAddressLocal = _webServer.serverAddressLocal.AbsoluteUri,
					contentPortNumber = _webServer.contentPortNumber,
					jump_version = jump_version,
					is_useUseWebFileBrowser = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !Provider.is_mobile,
                    is_backpackSupported = IsBackpackSupported,
                    appName = appName
				};
            }
        }

        public static bool IsBackpackSupported { get; set; } = true;

		private Uri GetBestDestFolder(Uri uri)
		{
			using var rootStorage = Provider.openStorageByUri(uri, true);
			if ((uri.ToString().IndexOf(appName, StringComparison.OrdinalIgnoreCase) == -1 &&
				 uri.ToString().IndexOf(Title, StringComparison.OrdinalIgnoreCase) == -1) || SourceUri == uri)
			{
				var folder = rootStorage.OpenStorage(DefDestStorageName, true);
				return folder.Uri;
			}

			return rootStorage.Uri;
		}

		void InitStorage(Uri? uri, bool throwError)
        {
            try
            {
                if (uri == null) return;
                var folderUri = GetBestDestFolder(uri);

                if (folderUri == DestinationUri && AppStorage != null) return;
                var rootStorage = Provider.openStorageByUri(folderUri, true);
				Settings.destinationUri = folderUri;
			    AppStorage?.Dispose();
                _contentExplorer?.Dispose();
                AppStorage = rootStorage;
                ContentExplorer = new LiContentExplorer(new LiContentExplorerOptions()
                {
                    Storage = rootStorage,
                    DownloadManagerDataPath = "/.meltalor/downloadlist.json",
                    Tracker=this.BackpackTracker
                });
                _webServer.contentStorage = rootStorage;
            }
            catch
            {
                if (throwError)
                    throw;
            }
        }

        public string jump_start()
        {
			if (_jump == null)
				throw new NotSupportedException();

			return _jump.start();
        }

        public string jump_stop()
        {
			if (_jump == null)
				throw new NotSupportedException();

			return _jump.stop();
        }

        public bool jump_isStarted => _jump?.isStarted ?? false;

        public string? jump_version => _jump?.JumpVersion;

		public string[] getStorageItems(string? path, bool folders, bool files)
		{
			BlockNetworkAccess();

			if (String.IsNullOrEmpty(path))
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
					if(!folders)
						return Array.Empty<string>();

				    return Directory.GetLogicalDrives();
                }

				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
					path = "/";
			}

			var driveName = Directory.GetDirectoryRoot(path);
			var storage = FileStorgeProvider.CreateStorage(driveName);
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				path = path[2..];

			var pattern = Storage.PathCombine(path, "*");
			var items = new List<string>();
			if (folders)
				items.AddRange(storage.GetStorageEntries(pattern).Where(x => !x.IsHidden).Select(x => x.Path));

			if (files)
				items.AddRange(storage.GetStreamEntries(pattern).Where(x => !x.IsHidden).Select(x => x.Path));

            if (driveName != "/")
                return items.Select(x => driveName.Substring(0, 2) + x).ToArray();

			return items.ToArray();
		}
    }
}
