/*
 * Runs Program.Main end to end with scripted console input and checks its exit code and printed
 * text. The tests reset the shared profile, so they run in the "profile" collection.
 */
namespace TorveLin.Tests;

[Collection("profile")]
public class ProgramTests
{
    /// <summary>
    /// Console is process-wide, so the original reader and writer are put back in finally, even
    /// when Main throws.
    /// </summary>
    private static async Task<(int Code, string Output)> Run(string input, params string[] args)
    {
        var (oldIn, oldOut) = (Console.In, Console.Out);
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        try
        {
            return (await Program.Main(args), output.ToString());
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
    }

    [Fact]
    public async Task ANewUserStartsTheTrialAndRunsCommands()
    {
        TestSupport.ResetProfile();
        // The blank line passes on a licence key, and the next three lines answer the trial
        // prompts. The later commands include a non-number, an out-of-range radio index and an
        // unknown word, each expected to print an error without ending the run.
        var (code, output) = await Run("""

            Ali Veli
            ali@mail.example
            0555 000 00 00
            playlist-add "Kafe Listesi"
            song-add /m/a.mp3 "İlk Şarkı" Sanatçı 1
            playlists
            songs 1
            song-delete bir
            radio 0
            yok
            """);

        Assert.Equal(0, code);
        Assert.Contains("15 günlük deneme başlatıldı.", output);
        Assert.Contains("1. Kafe Listesi (1)", output);
        Assert.Contains("1. Sanatçı - İlk Şarkı | liste: 1 | /m/a.mp3", output);
        Assert.Contains("Hata: Sayı bekleniyor: bir", output);
        Assert.Contains("Hata: 1 ile ", output);
        Assert.Contains("Bilinmeyen komut: yok", output);
    }

    [Fact]
    public async Task TheGateEndsTheProgramWithoutAUsableLicence()
    {
        TestSupport.ResetProfile();
        // A malformed key at the gate ends the run with code 1.
        var (code, output) = await Run("MELREREX-ABC-123\n");
        Assert.Equal((1, true), (code, output.Contains("Lisans anahtarı geçersiz.")));

        // A trial that was started and then cleared blocks a second trial, so the gate exits with
        // 1 and no usable licence appears.
        FenleRo.MelrerexLicense.StartTrialLocal("Ali Veli", "ali@mail.example", "0555");
        FenleRo.MelrerexLicense.ClearLocalActivation("TorveLin");
        (code, output) = await Run("\nAli Veli\nali@mail.example\n0555\n");
        Assert.Equal((1, true), (code, output.Contains("yeni deneme başlatılamaz")));
        Assert.False(FenleRo.MelrerexLicense.HasUsableLicense());
    }
}
