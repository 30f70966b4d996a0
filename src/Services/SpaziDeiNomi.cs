// The namespaces that files of the program name in their using lines and that hold no type of
// their own yet: declaring them lets those using lines stand.
namespace BraleTra.Services.Antivirus { }
namespace BraleTra.Services.Audio { }
namespace BraleTra.Services.AvvioLento { }
namespace BraleTra.Services.Backup { }
namespace BraleTra.Services.Batteria { }
namespace BraleTra.Services.Certificati { }
namespace BraleTra.Services.Connessione { }
namespace BraleTra.Services.Cure { }
namespace BraleTra.Services.CustomApps { }
namespace BraleTra.Services.Dettaglio { }
namespace BraleTra.Services.Diagnostica { }
namespace BraleTra.Services.Disco { }
namespace BraleTra.Services.Driver { }
namespace BraleTra.Services.Processi { }
namespace BraleTra.Services.Puliture { }
namespace BraleTra.Services.SchermataBlu { }
namespace BraleTra.Services.SicurezzaWindows { }
namespace BraleTra.Services.Wifi { }
namespace BraleTra.Pages { }
namespace BraleTra.Tweaks { }
