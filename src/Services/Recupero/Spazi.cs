// Namespaces that using lines of Integrita/EsitoIntegrita.cs and Ntfs/TabellaMft.Lettura.cs name;
// no file uses a type of theirs yet.
namespace BraleTra.Services.Recupero.Formati { }
namespace BraleTra.Services.Recupero.VeraCrypt { }
