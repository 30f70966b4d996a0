/*
 * Tests file recovery end to end, on real filesystem images built with external tools and on
 * in-memory disks for signature search. The FAT and NTFS tests create a folder holding a file,
 * delete the file, and scan the image with ScansioneRapida. They then pass the result to
 * RitrovatoERipristinato, which restores the file and compares its text. The deep-scan tests put
 * one file at 128 KB in a zeroed 1 MB buffer and expect ScansioneProfonda to find it by signature
 * with its full size. Esegui runs each tool and fails the test on a non-zero exit.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using BraleTra.Services.Recupero;
using Xunit;

namespace BraleTra.Tests.Recupero;

/// <summary>
/// Dischi veri no: immagini fatte qui con gli strumenti di Debian (dosfstools e mtools per FAT,
/// ntfs-3g per NTFS), lette come fa il programma, da LettoreImmagine a ServizioRecupero.
/// </summary>
public class RecuperoTests : IDisposable
{
    /// <summary>
    /// A per-instance temp folder holds images, source text, the mount point and the restored
    /// files, and Dispose removes all of it.
    /// </summary>
    private readonly string _cartella = Directory.CreateTempSubdirectory("recupero").FullName;

    public void Dispose() => Directory.Delete(_cartella, recursive: true);

    /// <summary>
    /// 51 characters repeated 600 times gives 30,600 characters, far more than an NTFS record holds
    /// inline, so recovery must read the content from clusters.
    /// </summary>
    private static readonly string Testo = string.Concat(Enumerable.Repeat("Relazione annuale del circolo, tutta da rileggere. ", 600));

    [Fact]
    public void SuFatUnFileCancellatoSiRitrovaColSuoNomeETornaIntero()
    {
        var img = Path.Combine(_cartella, "fat.img");
        File.WriteAllText(Path.Combine(_cartella, "rel.txt"), Testo);
        // -C makes mkfs.fat create the image file itself. The last argument is its size in 1 KB
        // blocks, so 4096 gives a 4 MB volume, which the assertion below expects to be FAT12.
        Esegui("mkfs.fat", "-C", "-n", "PROVA", img, "4096");
        Esegui("mmd", "-i", img, "::/Documenti");
        // The target name has a space and is not in 8.3 form, so it is stored as a long name, and
        // the name assertion checks that the long name is recovered.
        Esegui("mcopy", "-i", img, Path.Combine(_cartella, "rel.txt"), "::/Documenti/Relazione annuale.txt");
        Esegui("mdel", "-i", img, "::/Documenti/Relazione annuale.txt");

        using var lettore = new LettoreImmagine(img);
        var risultato = new ServizioRecupero().ScansioneRapida(lettore);

        Assert.Equal(TipoFilesystem.Fat12, risultato.Filesystem);
        RitrovatoERipristinato(lettore, risultato);
    }

    [Fact]
    public void SuNtfsUnFileCancellatoSiRitrovaColSuoNomeETornaIntero()
    {
        var img = Path.Combine(_cartella, "ntfs.img");
        var montato = Directory.CreateDirectory(Path.Combine(_cartella, "montato")).FullName;
        // mkntfs formats an existing file, so SetLength first gives it 16 MB.
        using (var immagine = File.Create(img)) immagine.SetLength(16L * 1024 * 1024);
        // -F lets mkntfs work on a plain file, -f skips zeroing the volume, and -q silences its
        // output.
        Esegui("mkntfs", "-F", "-f", "-q", img);
        // The volume is mounted through FUSE only to create and delete the file. Unmounting in
        // finally runs even if a step fails and writes the changes back before the image is read.
        Esegui("ntfs-3g", img, montato);
        try
        {
            Directory.CreateDirectory(Path.Combine(montato, "Documenti"));
            File.WriteAllText(Path.Combine(montato, "Documenti", "Relazione annuale.txt"), Testo);
            File.Delete(Path.Combine(montato, "Documenti", "Relazione annuale.txt"));
        }
        finally { Esegui("fusermount", "-u", montato); }

        using var lettore = new LettoreImmagine(img);
        var risultato = new ServizioRecupero().ScansioneRapida(lettore);

        Assert.Equal(TipoFilesystem.Ntfs, risultato.Filesystem);
        RitrovatoERipristinato(lettore, risultato);
    }

    /// <summary>
    /// Shared by both filesystem tests. The deleted file must appear exactly once under its name,
    /// be recoverable, and keep its original folder, written with a leading backslash.
    /// </summary>
    private void RitrovatoERipristinato(ILettoreVolume lettore, RisultatoScansione risultato)
    {
        var f = Assert.Single(risultato.File, x => x.Nome == "Relazione annuale.txt");
        Assert.Equal(StatoRecupero.Recuperabile, f.Stato);
        Assert.Equal(@"\Documenti", f.PercorsoOriginale);

        var destinazione = Path.Combine(_cartella, "recuperati");
        // RicostruisciCartelle recreates \Documenti under the destination, which is why the file
        // is read back from destinazione\Documenti.
        var esito = new ServizioRipristino().Ripristina(lettore, "", new[] { f }, destinazione,
            new OpzioniRipristino { RicostruisciCartelle = true });

        Assert.Equal(1, esito.Riusciti);
        Assert.Equal(Testo, File.ReadAllText(Path.Combine(destinazione, "Documenti", "Relazione annuale.txt")));
    }

    [Fact]
    public void LaRicercaAFondoRitrovaUnArchivioDallaSuaFirma()
    {
        // An uncompressed zip holding 3000 characters of the text. Disposing the archive writes
        // its central directory, and leaveOpen keeps the MemoryStream usable afterwards.
        var zip = new MemoryStream();
        using (var archivio = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        using (var voce = new StreamWriter(archivio.CreateEntry("nota.txt", CompressionLevel.NoCompression).Open()))
            voce.Write(Testo[..3000]);
        var disco = new byte[1024 * 1024];
        // The zip lands at offset 131072 in a zeroed 1 MB buffer with no filesystem around it, so
        // only its signature can reveal it.
        zip.ToArray().CopyTo(disco, 128 * 1024);

        var risultato = new ServizioRecupero().ScansioneProfonda(new LettoreMemoria(disco));

        var f = Assert.Single(risultato.File);
        Assert.Equal(OrigineRitrovamento.Firma, f.Origine);
        Assert.Equal("zip", f.Estensione);
        Assert.Equal(StatoRecupero.Recuperabile, f.Stato);
        Assert.Equal(128 * 1024, f.Tratti[0].Posizione);
        // The single fragment starts exactly at 131072 and the size equals the whole zip, so the
        // file ended where the archive ends, not at the end of the buffer.
        Assert.Equal(zip.Length, f.Dimensione);
    }

    [Theory]
    [InlineData("jpg")]
    [InlineData("gif")]
    [InlineData("heic")]
    public void LaRicercaAFondoRitrovaLaFotoIntera(string tipo)
    {
        byte[] dati = Enumerable.Repeat((byte)0x3B, 1000).ToArray();
        byte[] foto = tipo switch
        {
            // Una foto della fotocamera: l'anteprima nei metadati ha la sua chiusura FF D9.
            "jpg" => [0xFF, 0xD8, 0xFF, 0xE1, 0x00, 0x0C, .. "Exif\0\0"u8, 0xFF, 0xD8, 0xFF, 0xD9,
                      0xFF, 0xDA, 0x00, 0x08, 0x01, 0x01, 0x00, 0x00, 0x3F, 0x00, .. dati, 0xFF, 0xD9],
            // Tavolozza e dati dell'immagine con dentro il byte 3B, che chiude il file solo in fondo.
            "gif" => [.. "GIF89a"u8, 0x01, 0x00, 0x01, 0x00, 0x80, 0x00, 0x00, 0x3B, 0x3B, 0x3B, 0, 0, 0,
                      0x2C, 0, 0, 0, 0, 0x01, 0x00, 0x01, 0x00, 0x00, 0x02,
                      .. Enumerable.Range(0, 4).SelectMany(_ => new byte[] { 250 }.Concat(dati[..250])), 0x00, 0x3B],
            // HEIC: l'indice sta in meta, non in moov.
            _ => [0, 0, 0, 20, .. "ftypheic"u8, 0, 0, 0, 0, .. "mif1"u8, 0, 0, 0, 40, .. "meta"u8, .. dati[..32],
                  0, 0, 0x03, 0xF0, .. "mdat"u8, .. dati],
        };
        var disco = new byte[1024 * 1024];
        foto.CopyTo(disco, 128 * 1024);

        var f = Assert.Single(new ServizioRecupero().ScansioneProfonda(new LettoreMemoria(disco)).File);
        Assert.Equal(tipo, f.Estensione);
        // Dimensione must equal foto.Length, so each format is measured to its real end despite
        // the early end bytes that its contents hold.
        Assert.Equal(foto.Length, f.Dimensione);
    }

    [Fact]
    public void LaRicercaAFondoNonDaPerRovinatoUnFilmatoConLIndiceDavanti()
    {
        // Indice (moov) piu' grande dei 64 KB letti in testa, prima dei dati (mdat).
        byte[] indice = Enumerable.Range(0, 70_000).Select(i => (byte)(i % 251 + 1)).ToArray();
        // 70,000 bytes of moov exceed the 65,536 bytes read from the start, so mdat lies out of
        // view. The file must still be judged recoverable.
        byte[] filmato = [0, 0, 0, 20, .. "ftypisom"u8, 0, 0, 0, 0, .. "isom"u8,
                          0, 0x01, 0x11, 0x78, .. "moov"u8, .. indice, 0, 0, 0, 8, .. "free"u8,
                          0, 0, 0x03, 0xF0, .. "mdat"u8, .. indice[..1000]];
        var disco = new byte[1024 * 1024];
        filmato.CopyTo(disco, 128 * 1024);

        var f = Assert.Single(new ServizioRecupero().ScansioneProfonda(new LettoreMemoria(disco)).File);
        Assert.Equal("mp4", f.Estensione);
        Assert.Equal(StatoRecupero.Recuperabile, f.Stato);
    }

    [Fact]
    public void NonSiRipristinaSulloStessoDiscoDaCuiSiLegge()
    {
        var destinazione = Path.Combine(_cartella, "recuperati");
        // The file's bytes are resident, so restoring it needs nothing from the 512-byte disk.
        var file = new FileRecuperabile { Nome = "a.txt", Dimensione = 3, ByteDisponibili = 3, Stato = StatoRecupero.Recuperabile, ContenutoResidente = Encoding.ASCII.GetBytes("abc") };

        // The source root is the drive of the temp folder, the same drive as the destination. The
        // restore must refuse before writing anything, so the destination folder is never created.
        var rifiuto = Assert.Throws<RegolaDiSicurezzaException>(() => new ServizioRipristino().Ripristina(
            new LettoreMemoria(new byte[512]), Path.GetPathRoot(_cartella)!, new[] { file }, destinazione));

        Assert.Equal(MotivoRifiuto.StessaUnitaDellOrigine, rifiuto.Motivo);
        Assert.False(Directory.Exists(destinazione));
    }

    /// <summary>
    /// Passes arguments one at a time, so paths with spaces need no quoting. Stderr is read
    /// asynchronously while stdout is drained, so neither pipe can fill and stall the tool, and the
    /// stderr text goes into the failure message.
    /// </summary>
    private static void Esegui(string programma, params string[] argomenti)
    {
        var avvio = new ProcessStartInfo(programma) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in argomenti) avvio.ArgumentList.Add(a);
        // Tells mtools to skip its sanity checks on the image.
        avvio.Environment["MTOOLS_SKIP_CHECK"] = "1";
        using var p = Process.Start(avvio)!;
        var errore = p.StandardError.ReadToEndAsync();
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, $"{programma}: {errore.Result}");
    }
}
