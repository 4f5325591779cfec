/*
 * Checks that when the backup file cannot be parsed, Ensure still returns the new device's factory
 * value and leaves the file's content untouched.
 */
using 光泽度Pro.Core.Products.Gloss;

namespace 光泽度Pro.Tests.Core;

public class GlossStandardValueBackupStoreTests
{
    [Fact]
    public void Unreadable_backup_file_is_not_overwritten_by_a_new_device()
    {
        var store = new GlossStandardValueBackupStore();
        // The path the store reads, under the user's Documents folder.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "光泽度Pro", "Backups", "gloss-standard-values.json");
        File.WriteAllText(path, "{ \"SMN:SN1\": { \"DeviceKey\": ");

        // A different device key (SMN with SN2) from the one in the truncated JSON.
        var backup = store.Ensure(new GlossStandardValueInfo(93.5, "SN2", "SMN"));

        Assert.Equal(93.5, backup.FactoryValue);
        Assert.Equal("{ \"SMN:SN1\": { \"DeviceKey\": ", File.ReadAllText(path));
    }
}
