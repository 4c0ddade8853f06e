// Stands in for the phone's storage (Windows.Storage and its pickers, access list and app data,
// IsolatedStorageSettings): real files and folders of the device folder, under phone paths.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Phone.Shell;
using Windows.Foundation.Collections;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using WindowsPhone;

namespace Windows.Storage
{
    public enum CreationCollisionOption { GenerateUniqueName, ReplaceExisting, FailIfExists, OpenIfExists }

    public enum StorageDeleteOption { Default, PermanentDelete }

    public interface IStorageItem
    {
        string Name { get; }
        string Path { get; }
        Task<BasicProperties> GetBasicPropertiesAsync();
        Task DeleteAsync(StorageDeleteOption option);
    }

    public interface IStorageFolder : IStorageItem
    {
        Task<IReadOnlyList<StorageFolder>> GetFoldersAsync();
        Task<IReadOnlyList<StorageFile>> GetFilesAsync();
        Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options);
        Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options);
    }

    public interface IStorageFile : IStorageItem
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class StorageFolder : IStorageFolder
    {
        internal StorageFolder(string fullPath)
        {
            FullPath = fullPath;
        }

        /// <summary>The folder in the device folder; null for the removable devices.</summary>
        internal string FullPath { get; }

        public string Name => global::System.IO.Path.GetFileName(FullPath);
        public string Path => Device.ToPhonePath(FullPath);

        public Task<BasicProperties> GetBasicPropertiesAsync() =>
            Task.FromResult(new BasicProperties(Directory.GetLastWriteTime(FullPath), 0));

        public Task DeleteAsync(StorageDeleteOption option)
        {
            Directory.Delete(FullPath, true);
            return Task.CompletedTask;
        }

        /// <summary>The removable devices list the SD card, DEVICE/D, while it exists.</summary>
        public Task<IReadOnlyList<StorageFolder>> GetFoldersAsync()
        {
            string[] folders = FullPath == null
                ? new[] { global::System.IO.Path.Combine(Device.Folder, "D") }.Where(Directory.Exists).ToArray()
                : Directory.GetDirectories(FullPath).OrderBy(name => name, StringComparer.Ordinal).ToArray();
            return Task.FromResult<IReadOnlyList<StorageFolder>>(folders.Select(folder => new StorageFolder(folder)).ToList());
        }

        public Task<IReadOnlyList<StorageFile>> GetFilesAsync() =>
            Task.FromResult<IReadOnlyList<StorageFile>>(Directory.GetFiles(FullPath).OrderBy(name => name, StringComparer.Ordinal)
                .Select(file => new StorageFile(file)).ToList());

        public Task<StorageFolder> CreateFolderAsync(string desiredName, CreationCollisionOption options)
        {
            string folder = global::System.IO.Path.Combine(FullPath, desiredName);
            // Only ReplaceExisting is handled here: FailIfExists and GenerateUniqueName open an
            // existing folder, whereas the Windows Runtime throws for FailIfExists and picks a new
            // numbered name for GenerateUniqueName.
            if (options == CreationCollisionOption.ReplaceExisting && Directory.Exists(folder))
                Directory.Delete(folder, true);
            Directory.CreateDirectory(folder);
            return Task.FromResult(new StorageFolder(folder));
        }

        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            string file = global::System.IO.Path.Combine(FullPath, desiredName);
            // FailIfExists and GenerateUniqueName also keep and return an existing file here,
            // instead of throwing or choosing a new name as the Windows Runtime does.
            if (options == CreationCollisionOption.ReplaceExisting || !File.Exists(file))
                File.WriteAllBytes(file, new byte[0]);
            return Task.FromResult(new StorageFile(file));
        }
    }

    public sealed class StorageFile : IStorageFile
    {
        internal StorageFile(string fullPath)
        {
            FullPath = fullPath;
        }

        internal string FullPath { get; }

        public string Name => global::System.IO.Path.GetFileName(FullPath);
        public string Path => Device.ToPhonePath(FullPath);

        public Task<BasicProperties> GetBasicPropertiesAsync() =>
            Task.FromResult(new BasicProperties(File.GetLastWriteTime(FullPath), (ulong)new FileInfo(FullPath).Length));

        public Task DeleteAsync(StorageDeleteOption option)
        {
            File.Delete(FullPath);
            return Task.CompletedTask;
        }

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync() =>
            Task.FromResult<IRandomAccessStreamWithContentType>(new RandomAccessStream(File.OpenRead(FullPath), string.Empty));
    }

    public static class KnownFolders
    {
        public static StorageFolder RemovableDevices => new StorageFolder(null);
    }

    public static class FileIO
    {
        public static Task AppendTextAsync(IStorageFile file, string contents)
        {
            File.AppendAllText(((StorageFile)file).FullPath, contents);
            return Task.CompletedTask;
        }

        public static Task<IList<string>> ReadLinesAsync(IStorageFile file) =>
            Task.FromResult<IList<string>>(File.ReadAllLines(((StorageFile)file).FullPath));

        public static Task WriteLinesAsync(IStorageFile file, IEnumerable<string> lines)
        {
            File.WriteAllLines(((StorageFile)file).FullPath, lines);
            return Task.CompletedTask;
        }

        public static Task WriteBufferAsync(IStorageFile file, IBuffer buffer)
        {
            File.WriteAllBytes(((StorageFile)file).FullPath, global::System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(buffer));
            return Task.CompletedTask;
        }
    }

    public sealed class ApplicationData
    {
        static ApplicationData current;

        ApplicationData()
        {
            string local = global::System.IO.Path.Combine(Device.AppFolder, "Local");
            Directory.CreateDirectory(local);
            LocalFolder = new StorageFolder(local);
        }

        public static ApplicationData Current => current ?? (current = new ApplicationData());

        public StorageFolder LocalFolder { get; }
        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    /// <summary>The local settings, kept in a file as soon as a value is set.</summary>
    public sealed class ApplicationDataContainer
    {
        /// <summary>
        /// Only a set through the indexer writes the file here, so Add and Remove change memory
        /// alone until the next set, while the phone's local settings keep each change.
        /// </summary>
        public IPropertySet Values { get; } = new StoredValues("LocalSettings.json", true);
    }
}

namespace Windows.Storage.FileProperties
{
    public sealed class BasicProperties
    {
        internal BasicProperties(DateTimeOffset dateModified, ulong size)
        {
            DateModified = dateModified;
            Size = size;
        }

        public DateTimeOffset DateModified { get; }
        public ulong Size { get; }
    }
}

namespace Windows.Storage.AccessCache
{
    public static class StorageApplicationPermissions
    {
        static StorageItemAccessList futureAccessList;

        public static StorageItemAccessList FutureAccessList => futureAccessList ?? (futureAccessList = new StorageItemAccessList());
    }

    /// <summary>Tokens for picked folders, kept in a file with the folders' phone paths.</summary>
    public sealed class StorageItemAccessList
    {
        readonly StoredValues tokens = new StoredValues("FutureAccessList.json", true);

        public string Add(IStorageItem file)
        {
            string token = Guid.NewGuid().ToString("N");
            ((IDictionary<string, object>)tokens)[token] = file.Path;
            return token;
        }

        public void Remove(string token)
        {
            tokens.Remove(token);
            tokens.Save();
        }

        public Task<StorageFolder> GetFolderAsync(string token)
        {
            string folder = tokens.TryGetValue(token, out object path) ? Device.FromPhonePath((string)path) : null;
            return folder != null && Directory.Exists(folder)
                ? Task.FromResult(new StorageFolder(folder))
                : Task.FromException<StorageFolder>(new FileNotFoundException("No folder for the token " + token));
        }
    }
}

namespace Windows.Storage.Pickers
{
    public enum PickerViewMode { List, Thumbnail }

    public enum PickerLocationId { DocumentsLibrary, ComputerFolder, Desktop, Downloads, HomeGroup, MusicLibrary, PicturesLibrary, VideosLibrary }

    /// <summary>Leaves the app for the shell's picker, which answers with "pick PATH".</summary>
    public sealed class FolderPicker
    {
        public PickerViewMode ViewMode { get; set; }
        public PickerLocationId SuggestedStartLocation { get; set; }
        public ValueSet ContinuationData { get; } = new ValueSet();

        public void PickFolderAndContinue()
        {
            PhoneApplicationService.Current.OpenPicker = this;
            PhoneApplicationService.Current.RaiseDeactivated();
            Device.Say("folder picker: pick PATH, or pick to cancel");
        }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }

    public sealed class ValueSet : Dictionary<string, object>, IPropertySet
    {
    }
}

namespace Windows.ApplicationModel.Activation
{
    public interface IActivatedEventArgs
    {
    }

    public sealed class FolderPickerContinuationEventArgs : IActivatedEventArgs
    {
        internal FolderPickerContinuationEventArgs(StorageFolder folder, ValueSet continuationData)
        {
            Folder = folder;
            ContinuationData = continuationData;
        }

        public StorageFolder Folder { get; }
        public ValueSet ContinuationData { get; }
    }
}

namespace System.IO.IsolatedStorage
{
    /// <summary>The app's settings, kept in a file of the device folder on Save.</summary>
    public sealed class IsolatedStorageSettings
    {
        static IsolatedStorageSettings applicationSettings;
        readonly StoredValues values = new StoredValues("ApplicationSettings.json", false);

        public static IsolatedStorageSettings ApplicationSettings => applicationSettings ?? (applicationSettings = new IsolatedStorageSettings());

        public object this[string key] { get => values[key]; set => values[key] = value; }

        public bool Contains(string key) => values.ContainsKey(key);
        public void Add(string key, object value) => values.Add(key, value);
        public bool Remove(string key) => values.Remove(key);
        public void Save() => values.Save();
    }
}

namespace WindowsPhone
{
    /// <summary>Settings kept in a JSON file of the app's data folder in the device folder.</summary>
    sealed class StoredValues : Dictionary<string, object>, IPropertySet
    {
        readonly string file;
        readonly bool saveOnSet;

        public StoredValues(string name, bool saveOnSet)
        {
            file = Path.Combine(Device.AppFolder, name);
            this.saveOnSet = saveOnSet;
            if (!File.Exists(file))
                return;
            foreach (var pair in JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(file)))
            {
                JsonElement value = pair.Value;
                // Values come back only as bool, double or string, so a stored int 3 reads back as
                // the double 3, unlike the phone's settings, which keep the stored type.
                this[pair.Key] = value.ValueKind == JsonValueKind.True || value.ValueKind == JsonValueKind.False
                    ? value.GetBoolean()
                    : value.ValueKind == JsonValueKind.Number ? value.GetDouble() : (object)value.GetString();
            }
        }

        object IDictionary<string, object>.this[string key]
        {
            get => this[key];
            set
            {
                this[key] = value;
                if (saveOnSet)
                    Save();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize<Dictionary<string, object>>(this));
        }
    }
}
