using System.Text.Json;
using BraleTra.Helpers;
using System.IO;



namespace BraleTra.Services;



/// <summary>

/// Il registro di quel che si è sistemato davvero alla partenza, da un avvio
/// all'altro: il nome del programma, il rimedio scelto e l’orario.

///

/// A cosa serve: quando il computer riparte piano e qualcuno sospetta che
/// c’entri un rimedio, qui si legge in un punto solo cosa è stato fatto e
/// quando.

/// </summary>

public static class RimediDellAvvio

{

    /// <summary>Quanti tenere: il file non deve crescere senza fine.</summary>

    public const int Tenuti = 50;



    /// <summary>Dove sta il file.</summary>

    internal static Func<string> Dove = () =>

        Path.Combine(PortablePaths.DataDir, "rimedi-avvio.json");



    /// <summary>
    /// One lock for both reading and writing, so that Registra's read, trim and write happen as a
    /// single step. Registra calls Leggi while already holding it; that works because a Lock can be
    /// taken again by the thread that holds it.
    /// </summary>
    private static readonly Lock _lucchetto = new();



    /// <summary>
    /// Returns the log oldest first. A missing file, a broken file, or a file that can't be read
    /// gives an empty list, never an exception.
    /// </summary>
    public static List<RimedioFatto> Leggi()

    {

        try

        {

            lock (_lucchetto)

            {

                var dove = Dove();

                if (!File.Exists(dove))

                {

                    return new List<RimedioFatto>();

                }



                // A file holding the JSON "null" deserializes to null. It is treated like an empty
                // list, and null entries are dropped.
                var dentro = JsonSerializer.Deserialize<List<RimedioFatto>>(

                    File.ReadAllText(dove));

                return (dentro ?? new List<RimedioFatto>())

                    .Where(r => r != null)

                    .OrderBy(r => r.Quando)

                    .ToList();

            }

        }

        catch { return new List<RimedioFatto>(); }

    }



    /// <summary>
    /// Adds one entry and keeps only the newest Tenuti. It never throws: a failure ends up in the
    /// log only.
    /// </summary>
    public static void Registra(string nome, RimedioAvvio rimedio,

                                DateTime quando, string chiave = "")

    {

        try

        {

            lock (_lucchetto)

            {

                var lista = Leggi();

                lista.Add(new RimedioFatto

                {

                    Quando = quando,

                    Nome = nome ?? "",

                    Rimedio = rimedio.ToString(),

                    Chiave = chiave ?? ""

                });



                // The list is sorted by Quando, so Skip drops the oldest. With 51 entries and
                // Tenuti = 50, one is skipped and the last 50 stay. An entry with a past Quando
                // can therefore be the one dropped.
                if (lista.Count > Tenuti)

                {

                    lista = lista.Skip(lista.Count - Tenuti).ToList();

                }



                var dove = Dove();

                // GetDirectoryName returns null for a root path. CreateDirectory would then throw,
                // and the catch below turns that into a warning.
                Directory.CreateDirectory(Path.GetDirectoryName(dove));

                // Sul disco prima, e poi lo si muove: uno spegnimento di

                // tensione a metà scrittura non vi lascia un file troncato, e

                // dal file sparirebbe tutto senza dire nulla.

                File.WriteAllText(dove + ".tmp", JsonSerializer.Serialize(lista));

                // The third argument overwrites an existing file. Without it, every save after the
                // first would fail.
                File.Move(dove + ".tmp", dove, true);

            }

        }

        catch (Exception e)

        {

            // Il ricordo viene dopo: se non si riesce a scriverlo, il rimedio è
            // comunque andato avanti, e questa è una scritta nel diario, non
            // un errore da mostrare.

            Log.Warn("avvio-reale", "ricordo del rimedio: " + e.Message);
        }
    }
}
