/*
 * Stores the saved state as JSON encrypted with Windows DPAPI for the current user, in the local
 * application data folder; Load reads it back and Save replaces it.
 */
using System.IO;
using System.Text.Json;
namespace Sidekick;

public record SavedState(
  Account? Account,
  Access? Access,
  string DeviceId,
  List<Item> Favorites,
  List<Item>? Recent  = null,
  Dictionary<string, long>? Progress = null,
  List<string>? Searches = null);

public static class Store {
  static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "SidekickPlayer");
  static string FileName => Path.Combine(Folder, "account.dat");

  /// <summary>
  /// A missing file yields a fresh state with a new random device id and no favorites; a JSON null
  /// result throws.
  /// </summary>
  public static SavedState Load()
    => !File.Exists(FileName)
     ? new SavedState(null, null, Guid.NewGuid().ToString(), [])
     : JsonSerializer.Deserialize<SavedState>(
         System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(FileName),
           null, System.Security.Cryptography.DataProtectionScope.CurrentUser), Protocol.Json)
       ?? throw new InvalidOperationException("Saved account could not be read.");

  public static void Save(SavedState state) {
    Directory.CreateDirectory(Folder);
    var data = JsonSerializer.SerializeToUtf8Bytes(state);
    var protectedData = System.Security.Cryptography.ProtectedData.Protect(data, null,
      System.Security.Cryptography.DataProtectionScope.CurrentUser);
    // Writing a temporary file and then moving it over the old one keeps the previous file intact
    // if the write is interrupted.
    File.WriteAllBytes(FileName + ".tmp", protectedData);
    File.Move(FileName + ".tmp", FileName, true);
  }
}
