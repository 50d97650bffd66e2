/*
 * Provisions an Android device over adb. It checks the TV address and the single connected device,
 * disables a fixed list of TV apps for the current user, and adds an update accessibility service
 * to the enabled-services setting. Every adb call goes through a caller-supplied run delegate,
 * which takes a command and a timeout in seconds and returns the output. Each failure is raised as
 * an exception with a user-facing message, so a failure in PrepareAndInstall's package step stops
 * the install step.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
public static class ProvisioningPolicy {
 public const string UpdateService="br.com.soldevan.tablet/br.com.soldevan.tablet.TvUpdateAccessibilityService";
 public static readonly string[] TvPackages=new string[]{"com.google.android.katniss","com.google.android.apps.mediashell","com.google.android.play.games","com.google.android.music","com.google.android.gms","com.mitv.tvhome.michannel","com.netflix.ninja","com.mitv.tvhome.atv","com.amazon.amazonvideo.livingroom","com.mitv.tvhome.mitvplus","com.google.android.youtube.tv","com.google.android.youtube.tvmusic","com.google.android.tvlauncher","com.netflix.mediaclient","com.amazon.avod.thirdpartyclient"};
 /// <summary>
 /// The marker is echoed only if pm succeeds, because of the &amp;&amp;. A missing marker therefore
 /// means the listing failed or was cut short. Any other unexpected line aborts the whole read. An
 /// empty disabled list is valid, but an empty full list is treated as incomplete.
 /// </summary>
 static HashSet<string> ReadPackages(Func<string,int,string> run,string user,bool disabled){
  var o=run("shell \"pm list packages "+(disabled?"-d ":"")+"--user "+user+" && echo ZALVOTEC_PACKAGES_OK\"",30);var r=new HashSet<string>(StringComparer.Ordinal);bool ok=false;
  // Substring(8) drops the "package:" prefix.
  foreach(var l in o.Split('\n')){var x=l.Trim();if(x.Length==0)continue;if(x=="ZALVOTEC_PACKAGES_OK")ok=true;else if(Regex.IsMatch(x,"^package:[a-zA-Z0-9_.]+$"))r.Add(x.Substring(8));else throw new Exception("Não consegui conferir os pacotes: "+x);}
  if(!ok||(!disabled&&r.Count==0))throw new Exception("A consulta dos pacotes ficou incompleta. Confira a conexão e tente novamente.");return r;
 }
 public static string DisableTvPackages(Func<string,int,string> run,Action<string> report){
  // The user id goes into every later pm command, so it must be digits only.
  var user=run("shell am get-current-user",15).Trim();if(!Regex.IsMatch(user,"^[0-9]+$"))throw new Exception("Não consegui identificar o usuário Android atual.");
  var installed=ReadPackages(run,user,false);var disabled=ReadPackages(run,user,true);
  int done=0,missing=0,already=0;var lines=new List<string>();var failures=new List<string>();
  foreach(var p in TvPackages){
   if(!installed.Contains(p)){missing++;lines.Add(p+": ausente");continue;}
   if(disabled.Contains(p)){already++;lines.Add(p+": já desativado");continue;}
   // The disabled set is read again after each disable, so success is judged by the device's
   // state. The command output is kept only as the failure reason, capped at 300 characters.
   report("Desativando "+p+"…");var output=run("shell pm disable-user --user "+user+" "+p,30);disabled=ReadPackages(run,user,true);
   if(!disabled.Contains(p)){var reason=output.Trim();if(reason.Length>300)reason=reason.Substring(0,300);failures.Add(p+": não desativado. "+reason);}
   else{done++;lines.Add(p+": desativado e conferido");}
  }
  // A final listing catches installed packages that are enabled again by the end. A package
  // already recorded as a failure is not reported twice.
  var final=ReadPackages(run,user,true);
  foreach(var p in TvPackages)if(installed.Contains(p)&&!final.Contains(p))if(!failures.Exists(delegate(string failure){return failure.StartsWith(p+":",StringComparison.Ordinal);}))failures.Add(p+": voltou a ficar ativo.");
  // The exception is thrown only after every package has been attempted.
  if(failures.Count>0)throw new Exception("Pacotes não desativados:\n"+string.Join("\n",failures.ToArray())+"\nOs demais foram conferidos. Instalação interrompida; reativação em LEIA-ME.txt.");
  return "Apps da lista: "+done+" desativados, "+already+" já desativados, "+missing+" ausentes.\n"+string.Join("\n",lines.ToArray());
 }
 public static string PrepareAndInstall(bool tv,Func<string,int,string> run,Action<string> report,Func<string> install){
  if(tv)report(DisableTvPackages(run,report));return install();
 }
 public static string NetworkEndpoint(string value){
  var m=Regex.Match(value.Trim(),"^(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})\\.(\\d{1,3})(?::([0-9]{1,5}))?$");if(!m.Success)throw new Exception("Digite o IP da TV, como 192.168.3.214, ou IP:porta.");
  var parts=new string[4];byte b;for(int i=0;i<4;i++){if(!byte.TryParse(m.Groups[i+1].Value,out b))throw new Exception("IP inválido: cada número deve estar entre 0 e 255.");parts[i]=b.ToString();}
  // Five digits allow values up to 99999, so the port range is checked here.
  int port=m.Groups[5].Success?int.Parse(m.Groups[5].Value):5555;if(port<1||port>65535)throw new Exception("Porta inválida: use um número entre 1 e 65535.");
  return string.Join(".",parts)+":"+port;
 }
 public static string RequireNetworkDevice(string output,string endpoint){
  // The endpoint should be normalized by NetworkEndpoint so that it matches the adb device id text
  // exactly.
  var actual=SingleDevice(output);if(actual!=endpoint)throw new Exception("O aparelho conectado não é o IP informado. Confira a conexão da TV e desconecte os outros aparelhos.");return actual;
 }
 public static string MergeAccessibility(string current){
  // Blank entries and the literal "null" are skipped, and any entry not shaped like package/class
  // rejects the whole setting. The short form of the service is rewritten to the full name, and
  // duplicates are dropped while the existing order is kept. For example, "null" yields only
  // UpdateService.
  var list=new List<string>();foreach(var raw in current.Trim().Split(':')){var v=raw.Trim();if(v.Length==0||v=="null")continue;if(!Regex.IsMatch(v,"^[a-zA-Z0-9_.]+/[a-zA-Z0-9_.$]+$"))throw new Exception("Lista de acessibilidade inesperada; nenhuma configuração foi substituída.");if(v=="br.com.soldevan.tablet/.TvUpdateAccessibilityService")v=UpdateService;if(!list.Contains(v))list.Add(v);}
  if(!list.Contains(UpdateService))list.Add(UpdateService);return string.Join(":",list.ToArray());
 }
 public static bool HasUpdateService(string current){foreach(var raw in current.Trim().Split(':')){var v=raw.Trim();if(v==UpdateService||v=="br.com.soldevan.tablet/.TvUpdateAccessibilityService")return true;}return false;}
 /// <summary>
 /// Matches a line such as "REQUEST_INSTALL_PACKAGES: allow" followed by ";", whitespace or the end
 /// of the line.
 /// </summary>
 public static bool InstallAllowed(string output){return Regex.IsMatch(output,@"(?m)^\s*REQUEST_INSTALL_PACKAGES:\s*allow(?:[;\s]|$)");}
 /// <summary>
 /// Exactly one device line may appear, in any of the three states, and it must be in the "device"
 /// state.
 /// </summary>
 public static string SingleDevice(string output){var m=Regex.Matches(output,"(?m)^([^\\s]+)\\s+(device|unauthorized|offline)(?:\\s|$)");if(m.Count!=1)throw new Exception("Conecte apenas um aparelho por vez. Foram encontrados "+m.Count+".");if(m[0].Groups[2].Value!="device")throw new Exception("Aparelho não autorizado ou offline. Aceite a depuração na tela e confira a conexão.");var id=m[0].Groups[1].Value;if(!Regex.IsMatch(id,"^[a-zA-Z0-9._:\\-]+$"))throw new Exception("Identificação do aparelho inválida.");return id;}
 /// <summary>
 /// Takes the first ComponentInfo within 600 characters after "Device Owner". It returns an empty
 /// string when none is found.
 /// </summary>
 public static string DeviceOwner(string output){var m=Regex.Match(output,"Device Owner[\\s\\S]{0,600}?ComponentInfo\\{([^}]+)\\}");return m.Success?m.Groups[1].Value:"";}
 public static bool IsZalvotecOwner(string owner){return owner=="br.com.soldevan.tablet/.AdminReceiver"||owner=="br.com.soldevan.tablet/br.com.soldevan.tablet.AdminReceiver";}
}
