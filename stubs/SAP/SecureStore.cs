// Stand-in for the maker's secure store library (SAP.SecureStore): a data vault per store id, kept
// as one file under the storage folder (Stubs.StorageRoot.Path). Its values are encrypted with
// AES-GCM under a key derived from the passcode (PBKDF2); a vault created without a passcode uses
// the empty default passcode. A wrong passcode fails to decrypt and is refused; the password policy
// stays readable while the vault is locked and is enforced when a passcode is set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace SAP.SecureStore
{
    public enum DataType { String, Buffer }

    public enum DataVaultError { Success, WrongPassword, GeneralError }

    public enum DataVaultGetStoreAdditionalErrorInformation { None, CreationFailed }

    public enum UserInterfaceMode { NotAllowed, Allowed }

    public enum DataVaultExceptionType
    {
        WrongPasscode, ExceedLock, PasscodeTooShort, PasscodeTooLong, PasscodeRequirementsNotMet, Locked, NotFound, Integrity,
        EnsureMultiUserAccessFailed, EnsureMultiUserFalse, EnsureMultiUserTrue,
    }

    public static class SecureStore
    {
        public static UserInterfaceMode UserInterfaceMode { get; set; } = UserInterfaceMode.NotAllowed;
    }

    public interface IDataVaultException
    {
        DataVaultExceptionType Type { get; }
    }

    public class DataVaultException : Exception, IDataVaultException
    {
        public DataVaultException(DataVaultExceptionType type, string message) : base(message) { Type = type; }

        public DataVaultExceptionType Type { get; }
    }

    public sealed class DataVaultInvalidPasscodeException : DataVaultException
    {
        public DataVaultInvalidPasscodeException(string message) : base(DataVaultExceptionType.WrongPasscode, message) { }
    }

    public sealed class DataVaultNotFoundException : DataVaultException
    {
        public DataVaultNotFoundException(string message) : base(DataVaultExceptionType.NotFound, message) { }
    }

    public sealed class DataVaultLockedException : DataVaultException
    {
        public DataVaultLockedException(string message) : base(DataVaultExceptionType.Locked, message) { }
    }

    public sealed class DataVaultIntegrityException : DataVaultException
    {
        public DataVaultIntegrityException(string message) : base(DataVaultExceptionType.Integrity, message) { }
    }

    public sealed class DataName
    {
        public string Name { get; set; }
        public DataType Type { get; set; }
    }

    public sealed class DataVaultSettings
    {
        public void SetApplicationDomainPredefinedPasswordBased() { }
    }

    public sealed class DataVaultPasswordPolicy
    {
        public DataVaultPasswordPolicy() { }

        public DataVaultPasswordPolicy(DataVaultPasswordPolicy other)
        {
            foreach (var property in typeof(DataVaultPasswordPolicy).GetProperties().Where(p => p.CanWrite))
            {
                property.SetValue(this, property.GetValue(other));
            }
        }

        public bool IsEnabled { get; set; }
        public bool IsDefaultPasswordAllowed { get; set; } = true;
        public uint MinLength { get; set; }
        public bool HasDigits { get; set; }
        public bool HasUppercaseLetter { get; set; }
        public bool HasLowercaseLetters { get; set; }
        public bool HasSpecialLetters { get; set; }
        public uint ExpirationDays { get; set; }
        public uint MinUniqueChars { get; set; }
        public uint LockTimeout { get; set; }
        public uint RetryLimit { get; set; }
        public string MessageForUserUponPasswordRequest { get; set; }

        public override bool Equals(object obj) => obj is DataVaultPasswordPolicy other && JsonSerializer.Serialize(this) == JsonSerializer.Serialize(other);

        public override int GetHashCode() => JsonSerializer.Serialize(this).GetHashCode();

        // Throws when the passcode breaks an enabled policy.
        internal void Check(string passcode)
        {
            if (!IsEnabled)
            {
                return;
            }
            if (string.IsNullOrEmpty(passcode))
            {
                if (!IsDefaultPasswordAllowed)
                {
                    throw new DataVaultException(DataVaultExceptionType.PasscodeTooShort, "A passcode is required.");
                }
                return;
            }
            if (passcode.Length < MinLength)
            {
                throw new DataVaultException(DataVaultExceptionType.PasscodeTooShort, "The passcode is shorter than " + MinLength + ".");
            }
            if ((HasDigits && !passcode.Any(char.IsDigit)) || (HasUppercaseLetter && !passcode.Any(char.IsUpper)) ||
                (HasLowercaseLetters && !passcode.Any(char.IsLower)) || (HasSpecialLetters && passcode.All(char.IsLetterOrDigit)) ||
                passcode.Distinct().Count() < MinUniqueChars)
            {
                throw new DataVaultException(DataVaultExceptionType.PasscodeRequirementsNotMet, "The passcode does not meet the policy.");
            }
        }
    }

    public sealed class DataVault : IDisposable
    {
        private sealed class Entry
        {
            public DataType Type { get; set; }
            public string Text { get; set; }
            public byte[] Bytes { get; set; }
        }

        private sealed class VaultFile
        {
            public DataVaultPasswordPolicy Policy { get; set; }
            public byte[] Salt { get; set; }
            public byte[] Nonce { get; set; }
            public byte[] Cipher { get; set; }
            public byte[] Tag { get; set; }
            public uint FailedUnlocks { get; set; }
        }

        private Dictionary<string, Entry> entries;
        private byte[] key;
        private DateTimeOffset? backgroundSince;

        private DataVault(string storeId) { StoreId = storeId; }

        public string StoreId { get; }
        public string ApplicationId => StoreId;
        public bool IsLocked => entries == null;
        public bool IsInUnlockedStateForApplicationUse => !IsLocked;
        public DataVaultGetStoreAdditionalErrorInformation AdditionalErrorInformation { get; private set; }
        public DataVaultPasswordPolicy PasswordPolicy { get; private set; } = new DataVaultPasswordPolicy();
        public uint LockTimeoutDefault => 0;

        public IReadOnlyList<DataName> DataNames
        {
            get
            {
                EnsureUnlocked();
                return entries.Select(e => new DataName { Name = e.Key, Type = e.Value.Type }).ToList();
            }
        }

        private static string PathOf(string storeId)
        {
            string folder = Path.Combine(Stubs.StorageRoot.Path, "vaults");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, Convert.ToHexString(Encoding.UTF8.GetBytes(storeId)) + ".vault");
        }

        public static bool Exists(string storeId) => File.Exists(PathOf(storeId));

        public static Task<bool> VaultExistsAsync(string storeId) => Task.FromResult(Exists(storeId));

        // The ids of the stores whose id begins with the one given.
        public static IEnumerable<string> GetVaultUids(string storeId) =>
            Directory.GetFiles(Path.GetDirectoryName(PathOf(storeId)), "*.vault")
                .Select(f => Encoding.UTF8.GetString(Convert.FromHexString(Path.GetFileNameWithoutExtension(f))))
                .Where(id => id.StartsWith(storeId, StringComparison.Ordinal)).ToList();

        public static Task<DataVault> CreateVaultAsync(string storeId) => CreateVaultAsync(storeId, null, null);

        public static Task<DataVault> CreateVaultAsync(string storeId, string passcode) => CreateVaultAsync(storeId, passcode, null);

        public static Task<DataVault> CreateVaultAsync(string storeId, string passcode, DataVaultPasswordPolicy policy)
        {
            var vault = new DataVault(storeId) { PasswordPolicy = policy == null ? new DataVaultPasswordPolicy() : new DataVaultPasswordPolicy(policy) };
            vault.PasswordPolicy.Check(passcode);
            vault.entries = new Dictionary<string, Entry>();
            vault.key = DeriveKey(passcode, vault.NewSalt());
            vault.Save();
            return Task.FromResult(vault);
        }

        public static Task<DataVault> GetVaultAsync(string storeId)
        {
            if (!Exists(storeId))
            {
                throw new DataVaultNotFoundException("No secure store " + storeId + ".");
            }
            var vault = new DataVault(storeId);
            vault.PasswordPolicy = vault.Read().Policy;
            return Task.FromResult(vault);
        }

        // Opens the store unlocked with the default passcode, creating it when it does not exist.
        public static async Task<DataVault> Create(string storeId)
        {
            if (!Exists(storeId))
            {
                return await CreateVaultAsync(storeId);
            }
            DataVault vault = await GetVaultAsync(storeId);
            await vault.UnlockAsync();
            return vault;
        }

        public static async Task<DataVault> GetStoreAsync(string storeId, Action<DataVaultSettings> configure, bool allowCreationFailure)
        {
            configure?.Invoke(new DataVaultSettings());
            try
            {
                return await Create(storeId);
            }
            catch (DataVaultException)
            {
                return new DataVault(storeId) { AdditionalErrorInformation = DataVaultGetStoreAdditionalErrorInformation.CreationFailed };
            }
        }

        public static Task DeleteVaultAsync(string storeId)
        {
            File.Delete(PathOf(storeId));
            return Task.CompletedTask;
        }

        public static Task DeleteAsync(string storeId) => DeleteVaultAsync(storeId);

        public Task DeleteAsync()
        {
            Lock();
            return DeleteVaultAsync(StoreId);
        }

        public Task<DataVaultError> UnlockAsync() => UnlockAsync(null);

        public Task<DataVaultError> UnlockAsync(string passcode)
        {
            VaultFile file = Read();
            byte[] candidate = DeriveKey(passcode, file.Salt);
            try
            {
                entries = Decrypt(file, candidate);
            }
            catch (CryptographicException)
            {
                file.FailedUnlocks++;
                File.WriteAllText(PathOf(StoreId), JsonSerializer.Serialize(file));
                if (file.Policy.IsEnabled && file.Policy.RetryLimit > 0 && file.FailedUnlocks >= file.Policy.RetryLimit)
                {
                    throw new DataVaultException(DataVaultExceptionType.ExceedLock, "Too many wrong passcodes.");
                }
                throw new DataVaultInvalidPasscodeException("Wrong passcode.");
            }
            key = candidate;
            PasswordPolicy = file.Policy;
            if (file.FailedUnlocks > 0)
            {
                Save();
            }
            return Task.FromResult(DataVaultError.Success);
        }

        private static Dictionary<string, Entry> Decrypt(VaultFile file, byte[] key)
        {
            var plain = new byte[file.Cipher.Length];
            using (var aes = new AesGcm(key, 16))
            {
                aes.Decrypt(file.Nonce, file.Cipher, file.Tag, plain);
            }
            return JsonSerializer.Deserialize<Dictionary<string, Entry>>(plain);
        }

        public void Lock()
        {
            entries = null;
            key = null;
        }

        // Reads the values again, as another instance may have changed the file.
        public Task Refresh()
        {
            if (!IsLocked)
            {
                entries = Decrypt(Read(), key);
            }
            return Task.CompletedTask;
        }

        public Task<DataVaultError> ChangePasswordAsync(string newPasscode)
        {
            EnsureUnlocked();
            PasswordPolicy.Check(newPasscode);
            key = DeriveKey(newPasscode, NewSalt());
            Save();
            return Task.FromResult(DataVaultError.Success);
        }

        public async Task<DataVaultError> ChangePasswordAsync(string oldPasscode, string newPasscode)
        {
            Lock();
            await UnlockAsync(oldPasscode);
            return await ChangePasswordAsync(newPasscode);
        }

        public Task SetPasswordPolicyAsync(DataVaultPasswordPolicy policy)
        {
            PasswordPolicy = new DataVaultPasswordPolicy(policy);
            Save();
            return Task.CompletedTask;
        }

        public IAsyncAction SetLockTimeoutAsync(uint timeoutInSeconds)
        {
            PasswordPolicy.LockTimeout = timeoutInSeconds;
            Save();
            return Task.CompletedTask.AsAsyncAction();
        }

        // In the background the lock timeout runs; back in the foreground a vault whose timeout
        // has passed is locked.
        public void ApplicationWentIntoBackground() => backgroundSince = DateTimeOffset.Now;

        public void ApplicationWentIntoForeground()
        {
            if (backgroundSince.HasValue && DateTimeOffset.Now - backgroundSince.Value >= TimeSpan.FromSeconds(PasswordPolicy.LockTimeout))
            {
                Lock();
            }
            backgroundSince = null;
        }

        public Task<string> GetStringAsync(string name)
        {
            EnsureUnlocked();
            return Task.FromResult(entries.TryGetValue(name, out Entry entry) && entry.Type == DataType.String ? entry.Text : null);
        }

        public Task<Windows.Storage.Streams.Buffer> GetValueAsync(string name)
        {
            EnsureUnlocked();
            if (!entries.TryGetValue(name, out Entry entry))
            {
                return Task.FromResult<Windows.Storage.Streams.Buffer>(null);
            }
            return Task.FromResult((Windows.Storage.Streams.Buffer)(entry.Bytes ?? Encoding.UTF8.GetBytes(entry.Text)).AsBuffer());
        }

        public Task SetStringAsync(string name, string value) => Put(name, new Entry { Type = DataType.String, Text = value });

        // Bytes and buffers are kept as they are, any other value as its JSON text.
        public Task SetValueAsync(string name, object value)
        {
            byte[] bytes = value as byte[] ?? (value as IBuffer)?.ToArray();
            return bytes != null
                ? Put(name, new Entry { Type = DataType.Buffer, Bytes = bytes })
                : Put(name, new Entry { Type = DataType.String, Text = value as string ?? JsonSerializer.Serialize(value, value.GetType()) });
        }

        public Task DeleteValueAsync(string name)
        {
            EnsureUnlocked();
            entries.Remove(name);
            Save();
            return Task.CompletedTask;
        }

        public Task DeleteDataNameAsync(string name) => DeleteValueAsync(name);

        // Removes every value; the message is what a passcode prompt would show, and no prompt is
        // shown here.
        public Task DeleteContainerElementsListAsync(string messageForUser)
        {
            EnsureUnlocked();
            entries.Clear();
            Save();
            return Task.CompletedTask;
        }

        public Task SetCurrentRegisteredDeviceUserAsync(string deviceUserId) => SetStringAsync(CurrentDeviceUserName, deviceUserId);

        private const string CurrentDeviceUserName = "CurrentRegisteredDeviceUser";

        public void Dispose() => Lock();

        private Task Put(string name, Entry entry)
        {
            EnsureUnlocked();
            entries[name] = entry;
            Save();
            return Task.CompletedTask;
        }

        private void EnsureUnlocked()
        {
            if (IsLocked)
            {
                throw new DataVaultLockedException("The secure store " + StoreId + " is locked.");
            }
        }

        private byte[] salt;

        private byte[] NewSalt() => salt = RandomNumberGenerator.GetBytes(16);

        private static byte[] DeriveKey(string passcode, byte[] salt) =>
            Rfc2898DeriveBytes.Pbkdf2(passcode ?? string.Empty, salt, 10000, HashAlgorithmName.SHA256, 32);

        private VaultFile Read()
        {
            string path = PathOf(StoreId);
            if (!File.Exists(path))
            {
                throw new DataVaultNotFoundException("No secure store " + StoreId + ".");
            }
            VaultFile file = JsonSerializer.Deserialize<VaultFile>(File.ReadAllText(path));
            salt = file.Salt;
            return file;
        }

        private void Save()
        {
            if (IsLocked)
            {
                var file = Read();
                file.Policy = PasswordPolicy;
                File.WriteAllText(PathOf(StoreId), JsonSerializer.Serialize(file));
                return;
            }
            byte[] plain = JsonSerializer.SerializeToUtf8Bytes(entries);
            var saved = new VaultFile { Policy = PasswordPolicy, Salt = salt, Nonce = RandomNumberGenerator.GetBytes(12), Cipher = new byte[plain.Length], Tag = new byte[16] };
            using (var aes = new AesGcm(key, 16))
            {
                aes.Encrypt(saved.Nonce, plain, saved.Cipher, saved.Tag);
            }
            File.WriteAllText(PathOf(StoreId), JsonSerializer.Serialize(saved));
        }
    }
}
