// The namespaces that files name in their using lines and that hold no type of their own yet:
// declaring them lets those using lines stand.
namespace BraleTra.Modelli { }
namespace BraleTra.Services.Risoluzioni.Sistema { }
