// Namespaces that using lines of Risoluzioni/CatalogoRisoluzioni.cs and
// Recupero/Integrita/EsitoIntegrita.cs name; the types they use stand in BraleTra.Services.
namespace BraleTra.Services.Backup { }
namespace BraleTra.Services.Batteria { }
namespace BraleTra.Services.Disco { }
