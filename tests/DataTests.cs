using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using SmartClipboardBRIVERIA.Data;
using SmartClipboardBRIVERIA.SkyDrive;
using Xunit;

public class SecurityHelperTests
{
    [Theory]
    [InlineData("p@ssw0rd")]
    [InlineData("Grüße, 密碼 и пароль")]
    public void create_decrypted_string_turns_back_what_create_encrypted_string_gives(string password)
    {
        string encrypted = SecurityHelper.create_encrypted_string(password);

        Assert.NotEqual(password, encrypted);
        Assert.Equal(password, SecurityHelper.create_decrypted_string(encrypted));
    }
}

public class PackagedObjectTests
{
    private static MemoryStream package(ushort type, byte[] data)
    {
        MemoryStream stream = new MemoryStream();
        BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write((ushort)2);
        writer.Write(Encoding.ASCII.GetBytes("report.txt\0C:\\icons\\text.ico\0"));
        writer.Write((ushort)4);
        writer.Write(type);
        writer.Write(0x12345678);
        writer.Write(Encoding.ASCII.GetBytes("C:\\docs\\report.txt\0"));
        writer.Write(data.Length);
        writer.Write(data);
        writer.Flush();
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void Extract_reads_a_static_package_field_by_field()
    {
        PackagedObject result = PackagedObject.Extract(package(3, new byte[] { 1, 2, 3 }));

        Assert.Equal("report.txt", result.DisplayName);
        Assert.Equal("C:\\icons\\text.ico", result.IconFilePath);
        Assert.Equal(4, result.IconIndex);
        Assert.Equal("C:\\docs\\report.txt", result.FilePath);
        Assert.Equal(new byte[] { 1, 2, 3 }, result.Data);
    }

    [Fact]
    public void Extract_refuses_a_linked_package_and_no_stream()
    {
        Assert.Throws<NotSupportedException>(() => PackagedObject.Extract(package(1, new byte[0])));
        Assert.Throws<ArgumentNullException>(() => PackagedObject.Extract(null));
    }
}

public class CloudRequestTests
{
    [Fact]
    public void OperationState_calls_back_once_per_real_change()
    {
        CloudRequest request = new CloudRequest();
        List<OperationState> states = new List<OperationState>();
        request.OperationStateChangeCallback = (sender, state) => states.Add(state);

        request.OperationState = OperationState.WAIT;
        request.OperationState = OperationState.WAIT;
        request.OperationState = OperationState.PROCESSING;

        Assert.Equal(new[] { OperationState.WAIT, OperationState.PROCESSING }, states);
    }

    [Theory]
    [InlineData(OperationState.COMPLETED, true)]
    [InlineData(OperationState.FAILURE, false)]
    public void OperationState_reports_the_end_to_RequestCompleted(OperationState end, bool expected)
    {
        CloudRequest request = new CloudRequest();
        List<bool> results = new List<bool>();
        request.RequestCompleted = (sender, successful) => results.Add(successful);

        request.OperationState = OperationState.PROCESSING;
        request.OperationState = end;

        Assert.Equal(new[] { expected }, results);
    }

    [Fact]
    public void OperationState_swallows_a_throwing_RequestCompleted()
    {
        CloudRequest request = new CloudRequest { RequestCompleted = (sender, successful) => { throw new InvalidOperationException(); } };

        request.OperationState = OperationState.COMPLETED;

        Assert.Equal(OperationState.COMPLETED, request.OperationState);
    }

    [Fact]
    public void OperationState_calls_nothing_after_Dispose()
    {
        int calls = 0;
        CloudRequest request = new CloudRequest
        {
            OperationStateChangeCallback = (sender, state) => calls++,
            RequestCompleted = (sender, successful) => calls++,
        };

        request.Dispose();
        request.OperationState = OperationState.COMPLETED;

        Assert.Equal(0, calls);
    }
}

public class MessageQueueTests
{
    [Fact]
    public void en_queue_and_de_queue_keep_the_order_and_tell_the_count()
    {
        MessageQueue<string> queue = new MessageQueue<string>();
        queue.open();

        Assert.Equal(1, queue.en_queue("a"));
        Assert.Equal(2, queue.en_queue("b"));

        string item;
        Assert.Equal(1, queue.de_queue(out item));
        Assert.Equal("a", item);
        Assert.Equal(0, queue.de_queue(out item));
        Assert.Equal("b", item);
        Assert.True(queue.is_empty_i());
    }

    [Fact]
    public async Task de_queue_waits_for_an_en_queue_from_another_thread()
    {
        MessageQueue<string> queue = new MessageQueue<string>();
        queue.open();
        Task<string> reader = Task.Run(() =>
        {
            string item;
            queue.de_queue(out item);
            return item;
        });

        Assert.NotSame(reader, await Task.WhenAny(reader, Task.Delay(200)));
        queue.en_queue("late");

        Assert.Same(reader, await Task.WhenAny(reader, Task.Delay(5000)));
        Assert.Equal("late", await reader);
    }

    [Fact]
    public async Task a_closed_queue_refuses_en_queue_and_releases_de_queue()
    {
        MessageQueue<string> queue = new MessageQueue<string>();
        Assert.True(queue.en_queue("before open") < 0);

        queue.open();
        Task<int> reader = Task.Run(() =>
        {
            string item;
            int count = queue.de_queue(out item);
            return item == null ? count : 0;
        });
        await Task.Delay(100);
        queue.close();

        Assert.Same(reader, await Task.WhenAny(reader, Task.Delay(5000)));
        Assert.True(await reader < 0);
        Assert.True(queue.en_queue("after close") < 0);
    }
}

public class SkyDriveItemTests
{
    [Fact]
    public void A_live_item_gives_its_kind_size_and_times()
    {
        SkyDriveItem file = new SkyDriveItem(new Dictionary<string, object>
        {
            { "id", "file.a1" },
            { "name", "x_10.0_00-11-22-33-44-55.txt" },
            { "type", "file" },
            { "size", 2048L },
            { "description", "briveria_sc_favorite" },
            { "created_time", "2013-02-26T21:52:22+0000" },
            { "updated_time", "2013-02-27T08:00:00+0100" },
        });

        Assert.Equal("file.a1", file.Id);
        Assert.False(file.IsFolder);
        Assert.False(file.IsAlbum);
        Assert.Equal(2048, file.Size);
        Assert.Equal("briveria_sc_favorite", file.Description);
        Assert.Equal(new DateTime(2013, 2, 26, 21, 52, 22, DateTimeKind.Utc).Ticks, file.CreatedTicks);
        Assert.Equal(new DateTime(2013, 2, 27, 7, 0, 0, DateTimeKind.Utc).Ticks, file.UpdatedTicks);

        Assert.True(new SkyDriveItem(new Dictionary<string, object> { { "type", "folder" } }).IsFolder);
        Assert.True(new SkyDriveItem(new Dictionary<string, object> { { "type", "album" } }).IsAlbum);
        Assert.Equal(0, new SkyDriveItem(new Dictionary<string, object>()).CreatedTicks);
    }
}

public class SQLiteDBTests
{
    [Fact]
    public void update_item_sets_each_column_with_the_text_in_any_place_of_the_body()
    {
        // The constructor needs the WPF App for its folder, so the write connection is set on a table of the same columns.
        string connect = "Data Source=" + Path.GetTempFileName() + ";Version=3;";
        using (SQLiteConnection connection = new SQLiteConnection(connect))
        {
            connection.Open();
            new SQLiteCommand("CREATE TABLE SmartClipboard (Text Text, Description Text, UpdatedTick Text NOT NULL, DeviceUniqueID Text, MacAddress Text); INSERT INTO SmartClipboard VALUES ('old', '', '1', 'id', 'mac')", connection).ExecuteNonQuery();
            SQLiteDB db = (SQLiteDB)RuntimeHelpers.GetUninitializedObject(typeof(SQLiteDB));
            typeof(SQLiteDB).GetField("_dbWriteConnection", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(db, new SQLiteConnection(connect));

            Assert.True(db.update_item("id", "mac", new Dictionary<string, string> { { "Description", "fav" }, { "UpdatedTick", "2" }, { "Text", "new" } }));

            using (SQLiteDataReader reader = new SQLiteCommand("SELECT Text, Description, UpdatedTick FROM SmartClipboard", connection).ExecuteReader())
            {
                reader.Read();
                Assert.Equal(new object[] { "new", "fav", "2" }, new[] { reader[0], reader[1], reader[2] });
            }
        }
    }
}
