// Stand-in for the Windows Runtime's Windows.Storage and Windows.Storage.Streams: folders and files
// over global::System.IO, the app's local settings kept as a JSON file in the storage folder
// (Stubs.StorageRoot.Path), and buffers and streams over byte arrays and global::System.IO streams.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Storage
{
    /// <summary>
    /// Local settings are reread from local-settings.json under Stubs.StorageRoot.Path on each
    /// access and rewritten in full on each change, under one lock. A socket hands its stream to
    /// NetStream, which DataReader reads through Buffer objects.
    /// </summary>
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public ApplicationDataContainer LocalSettings { get; } = new ApplicationDataContainer();
    }

    public sealed class ApplicationDataContainer
    {
        public IPropertySet Values { get; } = new SettingsFile();
    }

    public interface IPropertySet : IDictionary<string, object>
    {
    }

    // String values by name, written through to local-settings.json at each change.
    internal sealed class SettingsFile : IPropertySet
    {
        private static readonly object Gate = new object();

        private static string FilePath => Path.Combine(Stubs.StorageRoot.Path, "local-settings.json");

        private static Dictionary<string, object> Load()
        {
            if (!File.Exists(FilePath))
            {
                return new Dictionary<string, object>();
            }
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath));
            var result = new Dictionary<string, object>();
            foreach (var pair in values)
            {
                result[pair.Key] = pair.Value;
            }
            return result;
        }

        private static T Change<T>(Func<Dictionary<string, object>, T> change)
        {
            lock (Gate)
            {
                var values = Load();
                T result = change(values);
                var text = new Dictionary<string, string>();
                foreach (var pair in values)
                {
                    // Every value is stored as its ToString text, so a number or flag written here
                    // reads back as a string, unlike the Windows Runtime, which keeps the value's
                    // type.
                    text[pair.Key] = pair.Value?.ToString();
                }
                File.WriteAllText(FilePath, JsonSerializer.Serialize(text));
                return result;
            }
        }

        private static Dictionary<string, object> Read()
        {
            lock (Gate)
            {
                return Load();
            }
        }

        public object this[string key]
        {
            get { Read().TryGetValue(key, out object value); return value; }
            set => Change(values => values[key] = value);
        }

        public ICollection<string> Keys => Read().Keys;
        public ICollection<object> Values => Read().Values;
        public int Count => Read().Count;
        public bool IsReadOnly => false;

        public void Add(string key, object value) => Change(values => { values.Add(key, value); return true; });
        public void Add(KeyValuePair<string, object> item) => Add(item.Key, item.Value);
        public void Clear() => Change(values => { values.Clear(); return true; });
        public bool Contains(KeyValuePair<string, object> item) => ((ICollection<KeyValuePair<string, object>>)Read()).Contains(item);
        public bool ContainsKey(string key) => Read().ContainsKey(key);
        public void CopyTo(KeyValuePair<string, object>[] array, int arrayIndex) => ((ICollection<KeyValuePair<string, object>>)Read()).CopyTo(array, arrayIndex);
        public bool Remove(string key) => Change(values => values.Remove(key));
        public bool Remove(KeyValuePair<string, object> item) => Remove(item.Key);
        public bool TryGetValue(string key, out object value) => Read().TryGetValue(key, out value);
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => Read().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path) { Path = path; }

        public string Path { get; }

        public IAsyncOperation<StorageFile> GetFileAsync(string name)
        {
            string path = global::System.IO.Path.Combine(Path, name);
            return (File.Exists(path) ? Task.FromResult(new StorageFile(path)) : Task.FromException<StorageFile>(new FileNotFoundException(name))).AsAsyncOperation();
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path) { Path = path; }

        public string Path { get; }
    }

    public static class FileIO
    {
        public static IAsyncOperation<string> ReadTextAsync(StorageFile file) => File.ReadAllTextAsync(file.Path).AsAsyncOperation();
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding { Utf8, Utf16LE, Utf16BE }

    public enum InputStreamOptions { None, Partial, ReadAhead }

    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }

    public sealed class Buffer : IBuffer
    {
        internal Buffer(byte[] data)
        {
            Data = data;
            Length = (uint)data.Length;
        }

        internal byte[] Data { get; }

        public static implicit operator byte[](Buffer buffer) => buffer?.Data[..(int)buffer.Length];
        public uint Capacity => (uint)Data.Length;
        public uint Length { get; set; }
    }

    public interface IInputStream : IDisposable
    {
        IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options);
    }

    public interface IOutputStream : IDisposable
    {
        IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer);
    }

    // Both directions of a global::System.IO stream, as a socket hands them out.
    internal sealed class NetStream : IInputStream, IOutputStream
    {
        internal NetStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }

        public IAsyncOperationWithProgress<IBuffer, uint> ReadAsync(IBuffer buffer, uint count, InputStreamOptions options) => ReadCoreAsync((Buffer)buffer, count).AsAsyncOperationWithProgress<IBuffer, uint>();

        private async Task<IBuffer> ReadCoreAsync(Buffer buffer, uint count)
        {
            buffer.Length = (uint)await Stream.ReadAsync(buffer.Data, 0, (int)Math.Min(count, buffer.Capacity));
            return buffer;
        }

        public IAsyncOperationWithProgress<uint, uint> WriteAsync(IBuffer buffer) => WriteCoreAsync((Buffer)buffer).AsAsyncOperationWithProgress<uint, uint>();

        private async Task<uint> WriteCoreAsync(Buffer buffer)
        {
            await Stream.WriteAsync(buffer.Data, 0, (int)buffer.Length);
            await Stream.FlushAsync();
            return buffer.Length;
        }

        public void Dispose() { }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly IInputStream stream;
        private byte[] loaded = new byte[0];

        public DataReader(IInputStream inputStream) { stream = inputStream; }

        public IAsyncOperation<uint> LoadAsync(uint count) => LoadCoreAsync(count).AsAsyncOperation();

        private async Task<uint> LoadCoreAsync(uint count)
        {
            var buffer = new Buffer(new byte[count]);
            await stream.ReadAsync(buffer, count, InputStreamOptions.Partial).AsTask();
            // Each load replaces any unread bytes instead of adding to them, as the Windows
            // Runtime reader does.
            loaded = new byte[buffer.Length];
            Array.Copy(buffer.Data, loaded, loaded.Length);
            return buffer.Length;
        }

        /// <summary>
        /// This always decodes from the start of the last loaded bytes, so a second ReadString
        /// returns the same text, whereas the Windows Runtime reader moves past what it has read.
        /// </summary>
        public string ReadString(uint codeUnitCount) => global::System.Text.Encoding.UTF8.GetString(loaded, 0, (int)codeUnitCount);

        public void Dispose() { }
    }
}
