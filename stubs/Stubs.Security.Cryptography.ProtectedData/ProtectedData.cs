// Stand-in for DPAPI: System.Security.Cryptography.ProtectedData/DataProtectionScope, and the .NET
// Framework's ProtectedMemory/MemoryProtectionScope. Real AES under a per-machine key file
// ($JALRENIX_STUBS_HOME/dpapi/machine.key, created on first use, owner-only): ProtectedData is
// AES-256-GCM (entropy as associated data) with a key per user or for the machine; ProtectedMemory
// encrypts in place with AES-CBC, keyed per process, per logon (user and boot) or per machine.
using System.IO;
using System.Text;
using Stubs.Common;

namespace System.Security.Cryptography
{
  public enum DataProtectionScope
  {
    CurrentUser = 0,
    LocalMachine = 1
  }

  public enum MemoryProtectionScope
  {
    SameProcess = 0,
    CrossProcess = 1,
    SameLogon = 2
  }

  public static class ProtectedData
  {
    const byte Magic = 0xD7, Version = 1;

    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      if (userData == null) throw new ArgumentNullException(nameof(userData));
      var nonce = RandomNumberGenerator.GetBytes(12);
      // The blob layout (magic, version, scope byte, 12-byte nonce, 16-byte tag, then the
      // ciphertext) is this stub's own, so it cannot read blobs made by Windows DPAPI, and Windows
      // cannot read the ones it makes.
      var blob = new byte[2 + 1 + 12 + 16 + userData.Length];
      blob[0] = Magic; blob[1] = Version; blob[2] = (byte)scope;
      nonce.CopyTo(blob, 3);
      using (var aes = new AesGcm(MachineKey.Derive("DPAPI|" + ScopeName(scope)), 16))
        aes.Encrypt(nonce, userData, blob.AsSpan(31), blob.AsSpan(15, 16), optionalEntropy ?? Array.Empty<byte>());
      return blob;
    }

    /// <summary>As with DPAPI, the scope the data was protected under is read from the blob.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
      if (encryptedData == null) throw new ArgumentNullException(nameof(encryptedData));
      if (encryptedData.Length < 31 || encryptedData[0] != Magic || encryptedData[1] != Version || encryptedData[2] > 1)
        throw new CryptographicException("The data is invalid.");
      var data = new byte[encryptedData.Length - 31];
      using (var aes = new AesGcm(MachineKey.Derive("DPAPI|" + ScopeName((DataProtectionScope)encryptedData[2])), 16))
        aes.Decrypt(encryptedData.AsSpan(3, 12), encryptedData.AsSpan(31), encryptedData.AsSpan(15, 16), data, optionalEntropy ?? Array.Empty<byte>());
      return data;
    }

    static string ScopeName(DataProtectionScope scope) =>
      scope == DataProtectionScope.LocalMachine ? "machine" : "user|" + Environment.UserName;
  }

  public static class ProtectedMemory
  {
    static readonly byte[] _processKey = RandomNumberGenerator.GetBytes(32);

    public static void Protect(byte[] userData, MemoryProtectionScope scope) => Crypt(userData, scope, true);
    public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope) => Crypt(encryptedData, scope, false);

    static void Crypt(byte[] data, MemoryProtectionScope scope, bool encrypt)
    {
      if (data == null) throw new ArgumentNullException(encrypt ? "userData" : "encryptedData");
      if (data.Length % 16 != 0) throw new CryptographicException("The length of the data should be a multiple of 16 bytes.");
      var key = scope == MemoryProtectionScope.SameProcess ? _processKey
        : MachineKey.Derive(scope == MemoryProtectionScope.CrossProcess ? "MEM|machine" : "MEM|logon|" + Environment.UserName + "|" + BootId());
      using (var aes = Aes.Create())
      {
        aes.Key = key;
        var iv = new byte[16];
        var result = encrypt ? aes.EncryptCbc(data, iv, PaddingMode.None) : aes.DecryptCbc(data, iv, PaddingMode.None);
        result.CopyTo(data, 0);
        CryptographicOperations.ZeroMemory(result);
      }
    }

    static string BootId()
    {
      try { return File.ReadAllText("/proc/sys/kernel/random/boot_id").Trim(); }
      catch (IOException) { return ""; }
      catch (UnauthorizedAccessException) { return ""; }
    }
  }

  internal static class MachineKey
  {
    static byte[] _key;

    public static byte[] Derive(string purpose)
    {
      using (var h = new HMACSHA256(Key)) return h.ComputeHash(Encoding.UTF8.GetBytes(purpose));
    }

    static byte[] Key
    {
      get
      {
        if (_key != null) return _key;
        var file = Path.Combine(StubsHome.Dir("dpapi"), "machine.key");
        return _key = StubsHome.Locked(file, () =>
        {
          if (File.Exists(file)) return File.ReadAllBytes(file);
          var k = RandomNumberGenerator.GetBytes(32);
          StubsHome.WriteAtomic(file, k);
          return k;
        });
      }
    }
  }
}
