/*
 * Exercises three pieces that work on local data with no server. It covers the notice store's add,
 * purge, read-mark and delete steps on its file, writing the daily log and reading its tail, and
 * the token match used to filter partners.
 */
using FastEdiMistral.Services;

namespace FastEdiMistral.Tests;

public class LocalFilesTests
{
    [Fact]
    public void NoticeStore_PurgesExpired_KeepsReadMarksAndDeletions()
    {
        // Deleting the store file first lets the counts below start from an empty store.
        File.Delete(LocalNoticeStore.StorePath);
        var now = DateTime.UtcNow;
        Assert.Equal(3, LocalNoticeStore.AddNew([
            new LocalNotice { Id = 1, Title = "изтекло", ExpiresAtUtc = now.AddMinutes(-1).ToString("o") },
            new LocalNotice { Id = 2, Title = "валидно", ExpiresAtUtc = now.AddDays(1).ToString("o") },
            new LocalNotice { Id = 3, Title = "безсрочно" },
        ]));
        // An Id already stored is not added again, and the stored title stays, as the final check
        // shows.
        Assert.Equal(0, LocalNoticeStore.AddNew([new LocalNotice { Id = 2, Title = "отново" }]));

        LocalNoticeStore.PurgeExpired();
        LocalNoticeStore.MarkRead(2);
        LocalNoticeStore.Delete(3);

        var kept = Assert.Single(LocalNoticeStore.Load());
        Assert.Equal((2, "валидно", true), (kept.Id, kept.Title, kept.IsRead));
    }

    [Fact]
    public void Log_WritesTodaysFile_AndReadsItsTail()
    {
        Assert.Equal("", AppLog.ReadTail(10));
        AppLog.Write("първи ред");
        AppLog.Write("последен ред");

        var text = File.ReadAllText(AppLog.TodayLogPath);
        Assert.Contains("първи ред", text);
        // ReadTail(n) gives the last n characters, and a count above the file's length gives the
        // whole text.
        Assert.Equal(text[^10..], AppLog.ReadTail(10));
        Assert.Equal(text, AppLog.ReadTail(80_000));
    }

    [Fact]
    public void PartnerFilter_EveryTokenInSomeField_CaseIgnored()
    {
        string?[] fields = ["Фирма Бета ООД", "123456789", null];
        bool Matches(string text) => CatalogTextSearch.Tokens(text).All(t => CatalogTextSearch.AnyContains(fields, t));

        Assert.Empty(CatalogTextSearch.Tokens("   "));
        Assert.Equal(["бета", "4567"], CatalogTextSearch.Tokens(" бета \t 4567 "));
        // Each token must appear in some field: 4567 lies inside 123456789, and the null field is
        // passed over.
        Assert.True(Matches("бета 4567"));
        Assert.False(Matches("бета 999"));
    }
}
