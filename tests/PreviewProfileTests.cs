/*
 * The profile's storage rules as they run off Windows, where the drive rule refuses every folder.
 */
using System;
using System.IO;
using Xunit;

/// <summary>
/// Checks PreviewProfile on a fresh temporary state folder for each test: a move target is refused
/// off Windows, and a pending-move record is reported on but kept.
/// </summary>
public class PreviewProfileTests
{
    private readonly string state = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    [Fact]
    public void ScheduleMoveRefusesAFolderOutsideDrivesCAndD()
    {
        IOException refused = Assert.Throws<IOException>(() => new PreviewProfile(state).ScheduleMove(Path.GetTempPath(), 0));
        Assert.Equal("请选择 C 盘或 D 盘上的文件夹。", refused.Message);
    }

    [Fact]
    public void ApplyPendingGivesNullWithoutARecordAndKeepsAMalformedOne()
    {
        var profile = new PreviewProfile(state);
        Assert.Null(profile.ApplyPending());

        string record = Path.Combine(state, "试玩位置待迁移.txt");
        // The record holds a folder line and a number line, which ApplyPending rejects with a
        // message while leaving the file in place.
        File.WriteAllText(record, @"D:\试玩资料" + "\n1234");
        Assert.Equal("迁移未完成，继续使用已确认的试玩资料目录。可以重新选择安装位置。", profile.ApplyPending());
        Assert.True(File.Exists(record));
    }
}
