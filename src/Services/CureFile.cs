using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BraleTra.Helpers;
using BraleTra.Services;

namespace BraleTra.Services
{
    /// <summary>Un file messo da parte, con da dove veniva.</summary>
    public sealed class FileMessoDaParte
    {
        /// <summary>Da dov'era.</summary>
        public string Originale { get; set; } = "";

        /// <summary>Dov'è la copia messa da parte.</summary>
        public string NellaZona { get; set; } = "";

        /// <summary>
        /// Size of the file in bytes; the index total adds these up.
        /// </summary>
        public long Byte { get; set; }
    }

    /// <summary>
    /// L'indice dei file messi da parte da una cura, per restituirli.
    /// </summary>
    public sealed class IndiceDellaZona
    {
        public string VoceId { get; set; } = "";
        public DateTime Quando { get; set; }
        public List<FileMessoDaParte> File { get; set; } = new();
        /// <summary>
        /// Computed on every read from the current list; an empty list gives 0.
        /// </summary>
        public long Byte => File.Sum(f => f.Byte);
    }
}
