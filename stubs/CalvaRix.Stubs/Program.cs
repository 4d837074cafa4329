// Yerel sahte sunucu: kitaplıkların konuştuğu sunucuların (lisans, Keycloak, KAYISI, Nexus iş merkezi
// kütüğü, güncelleme ve geri bildirim) bu makinede çalışan yerine geçeni. Yalnız 127.0.0.1'e bağlanır:
//   dotnet run --project stubs/CalvaRix.Stubs -- --urls http://127.0.0.1:5080
// Durum bellekte tutulur; tohum veriler veri/ altındaki küçük JSON dosyalarıdır.
using CalvaRix.Stubs;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var veri = Path.Combine(AppContext.BaseDirectory, "veri");

LisansSunucusu.Esle(app);
var oturum = new KeycloakSunucusu(veri);
oturum.Esle(app);
new KayisiSunucusu(veri, oturum).Esle(app);
new GuncellemeSunucusu(veri).Esle(app);

app.Run();
