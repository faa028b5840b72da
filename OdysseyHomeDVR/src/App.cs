/*
 * Drives a separate helper script, run by the given executable, through a line-based JSON protocol
 * to validate TLS files, get account approval and set the DVR login, while a static helper
 * supplies translated text and right-to-left layout. Each button maps to an action name. Perform
 * gathers form values and locks the controls, then Request starts the child process if needed,
 * writes one JSON line and reads one bounded reply line under a timeout, and the reply's code
 * picks the status message. DVRText loads a language list and string tables, remembers each bound
 * control's key and last text, and re-translates only text that nothing else has changed since.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

sealed class SetupWindow:Form{
 /// <summary>
 /// busy blocks overlapping requests, closing lets the second Close call through after the async
 /// shutdown, and paired turns true only after an enrollment_paired reply and gates the login
 /// action.
 /// </summary>
 string executable,directory,broker;Process process;bool busy,closing,paired;
 TextBox certificate=new TextBox(),key=new TextBox(),ca=new TextBox(),username=new TextBox(),password=new TextBox{UseSystemPasswordChar=true};
 CheckBox trustCA=DVRText.Bind(new CheckBox{AutoSize=true},"I trust the selected local CA"),loopbackGateway=DVRText.Bind(new CheckBox{AutoSize=true},"Allow this computer's TLS gateway on loopback");
 /// <summary>
 /// controls gathers every input and action button so Perform can disable them as a group while a
 /// request runs.
 /// </summary>
 Label status=DVRText.Bind(new Label{AutoSize=true},"DVR stays stopped during setup.");List<Control> controls=new List<Control>();string origin="";JavaScriptSerializer json=new JavaScriptSerializer();
 public SetupWindow(string node,string home,string resources){
  executable=node;directory=home;broker=Path.Combine(resources,"first-run.mjs");
  DVRText.Bind(this,"TLS and Account Setup");ClientSize=new Size(690,650);MinimumSize=new Size(620,520);AutoScaleMode=AutoScaleMode.Dpi;
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,Padding=new Padding(20),ColumnCount=2};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f));layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));Controls.Add(layout);
  // A settings file over 64 KiB is skipped. A read, parse or missing-key failure leaves origin
  // empty, and a non-string value makes it null.
  try{var settings=Path.Combine(home,"config","settings.json");if(new FileInfo(settings).Length<=65536)origin=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(settings))["DVR_PUBLIC_ORIGIN"] as string;}catch{}
  // The tag makes Apply keep this label left-to-right whatever the language direction.
  int y=0;var originLabel=new Label{Tag="odyssey.raw-value",Text=origin,AutoSize=true,MaximumSize=new Size(600,0)};layout.Controls.Add(originLabel,0,y++);layout.SetColumnSpan(originLabel,2);
  foreach(var item in new[]{Tuple.Create("Certificate chain (PEM)",certificate),Tuple.Create("Private key (PEM)",key),Tuple.Create("Optional local CA (PEM)",ca)}){
   layout.Controls.Add(DVRText.Bind(new Label{AutoSize=true,MaximumSize=new Size(570,0)},item.Item1),0,y++);var textBox=item.Item2;textBox.Dock=DockStyle.Fill;layout.Controls.Add(textBox,0,y);
   // The chooser puts the selected file's path, not its contents, into the box. Each handler
   // captures its own loop iteration's textBox.
   var choose=DVRText.Bind(new Button{AutoSize=true},"Choose...");choose.Click+=(s,e)=>{using(var dialog=new OpenFileDialog{CheckFileExists=true})if(dialog.ShowDialog(this)==DialogResult.OK)textBox.Text=dialog.FileName;};layout.Controls.Add(choose,1,y++);controls.Add(textBox);controls.Add(choose);
  }trustCA.MaximumSize=new Size(600,0);layout.Controls.Add(trustCA,0,y++);layout.SetColumnSpan(trustCA,2);controls.Add(trustCA);
  foreach(var item in new[]{Tuple.Create("DVR username",username),Tuple.Create("DVR password (15-128 bytes)",password)}){layout.Controls.Add(DVRText.Bind(new Label{AutoSize=true,MaximumSize=new Size(570,0)},item.Item1),0,y++);item.Item2.Dock=DockStyle.Fill;layout.Controls.Add(item.Item2,0,y++);controls.Add(item.Item2);}
  loopbackGateway.MaximumSize=new Size(600,0);layout.Controls.Add(loopbackGateway,0,y++);layout.SetColumnSpan(loopbackGateway,2);controls.Add(loopbackGateway);
  var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true};
  foreach(var item in new[]{Tuple.Create("Validate TLS","tls.configure"),Tuple.Create("Request Account Approval","enrollment.start"),Tuple.Create("Check Approval","enrollment.poll"),Tuple.Create("Resume Saved Approval","enrollment.resume"),Tuple.Create("Renew Saved Approval","enrollment.renew"),Tuple.Create("Set DVR Login","password.configure")}){
   // The action name is copied into a local so each button's handler sends its own action.
   string action=item.Item2;var button=DVRText.Bind(new Button{AutoSize=true},item.Item1);button.Click+=async(s,e)=>await Perform(action);actions.Controls.Add(button);controls.Add(button);
  }var manage=DVRText.Bind(new Button{AutoSize=true},"Manage Account");manage.Click+=(s,e)=>{
   // The process handle is disposed at once, and a launch failure only changes the status text.
   try{using(Process.Start(new ProcessStartInfo("https://dvr-account.example/manage"){UseShellExecute=true})){}}catch{status.Text=DVRText.Get("Account browser could not open.");}};actions.Controls.Add(manage);layout.Controls.Add(actions,0,y++);layout.SetColumnSpan(actions,2);
  status.MaximumSize=new Size(600,0);layout.Controls.Add(status,0,y);layout.SetColumnSpan(status,2);
  // The first close attempt is always cancelled so the async helper shutdown can finish. Setting
  // busy stops new requests, then closing lets the repeated Close pass. While a request is in
  // flight, closing is refused with a message.
  FormClosing+=async(s,e)=>{if(closing)return;e.Cancel=true;if(busy){status.Text=DVRText.Get("Wait for the current setup request.");return;}password.Clear();busy=true;await CloseSession();closing=true;Close();};
  DVRText.Apply(this);
 }
 async Task<Dictionary<string,object>>Request(string action,object values){
  // One helper session serves many actions. A new process starts only on first use or after the
  // old one exited or was killed on timeout.
  if(process==null||process.HasExited){
   var startInfo=new ProcessStartInfo(executable,DesktopApp.Quote(broker)+" --home "+DesktopApp.Quote(directory));startInfo.UseShellExecute=false;startInfo.CreateNoWindow=true;startInfo.RedirectStandardInput=true;startInfo.RedirectStandardOutput=true;startInfo.RedirectStandardError=true;
   var allowed=new HashSet<string>(new[]{"PATH","HOME","USER","USERPROFILE","LOCALAPPDATA","APPDATA","SYSTEMROOT","WINDIR","COMSPEC","PATHEXT","TEMP","TMP","LANG","LC_ALL"},StringComparer.OrdinalIgnoreCase);
   // The child sees only the listed variables, matched case-insensitively. Every other inherited
   // variable is removed.
   foreach(var key in startInfo.EnvironmentVariables.Keys.Cast<string>().ToArray())if(!allowed.Contains(key))startInfo.EnvironmentVariables.Remove(key);
   // Standard error is drained into a null stream, without awaiting, so a full error pipe cannot
   // stall the child.
   if(process!=null)process.Dispose();process=Process.Start(startInfo);process.StandardError.BaseStream.CopyToAsync(Stream.Null);
  }
  await process.StandardInput.WriteLineAsync(json.Serialize(new{action,values}));await process.StandardInput.FlushAsync();var read=ReadBoundedLine(process.StandardOutput);
  // The login action gets 60 seconds and every other action 20. On timeout the child is killed and
  // IOException thrown, so the next Request starts a fresh process.
  if(await Task.WhenAny(read,Task.Delay(action=="password.configure"?60000:20000))!=read){process.Kill();throw new IOException();}
  return json.Deserialize<Dictionary<string,object>>(await read);
 }
 /// <summary>
 /// Reads one character at a time so a reply without a newline cannot grow past about 8193
 /// characters. The newline is dropped, and end of stream or overflow throws.
 /// </summary>
 static async Task<string>ReadBoundedLine(StreamReader reader){var text=new StringBuilder();char[] character=new char[1];while(text.Length<=8192&&await reader.ReadAsync(character,0,1)==1){if(character[0]=='\n')return text.ToString();text.Append(character[0]);}throw new IOException();}
 /// <summary>
 /// Errors from the close request are ignored. The process still gets up to 5 seconds to exit on a
 /// pool thread before being killed, and it is nulled so a later Request starts over.
 /// </summary>
 async Task CloseSession(){try{if(process!=null&&!process.HasExited){await Request("close",new{});process.StandardInput.Close();}}catch{}
  if(process!=null){await Task.Run(()=>{try{if(!process.WaitForExit(5000))process.Kill();}catch{}});process.Dispose();process=null;}
 }
 async Task Perform(string action){if(busy)return;
  // Byte count, not character count, is checked. Eight two-byte UTF-8 characters make 16 bytes and
  // pass.
  if(action=="password.configure"&&(!paired||!loopbackGateway.Checked||Encoding.UTF8.GetByteCount(password.Text)<15||Encoding.UTF8.GetByteCount(password.Text)>128)){status.Text=DVRText.Get("Account approval, loopback gateway consent and a 15-128-byte password are required.");return;}
  // Actions other than the three below send an empty object.
  object values=new{};
  // An empty CA box sends null instead of an empty string.
  if(action=="tls.configure")values=new{publicOrigin=origin,certificateChain=certificate.Text,privateKey=key.Text,caCertificate=string.IsNullOrEmpty(ca.Text)?null:ca.Text,trustLocalCA=trustCA.Checked};
  if(action=="enrollment.start")values=new{deviceName="Desktop DVR",publicReachability="private"};
  if(action=="password.configure")values=new{username=username.Text,password=password.Text,loopbackTLSGateway=loopbackGateway.Checked};
  busy=true;controls.ForEach(c=>c.Enabled=false);status.Text=DVRText.Get("Working...");
  // A missing code becomes setup_failed and a non-string one becomes null, so both fall through to
  // the generic failure message.
  try{var result=await Request(action,values);var code=result.ContainsKey("code")?result["code"] as string:"setup_failed";
   // The user code is shown after a translated prefix. Without it the pending message asks the
   // user to poll again.
   if(code=="enrollment_pending"){status.Text=result.ContainsKey("userCode")?DVRText.Get("Account approval code: ")+(string)result["userCode"]:DVRText.Get("Approval pending. Check again after the requested interval.");}
   else if(code=="enrollment_paired"){paired=true;status.Text=DVRText.Get("Saved account approval validated. You can set the DVR login.");}
   else if(code=="login_configured"){status.Text=DVRText.Get("DVR login configured. Service stays stopped.");await CloseSession();}
   else if(code=="tls_configured_stopped"){status.Text=DVRText.Get("Certificate validated; gateway stays stopped. Client devices must also trust its issuer.");}
   else{var states=new Dictionary<string,string>{
    {"tls_untrusted_issuer",DVRText.Get("Certificate issuer is not trusted. Supply a valid chain or explicitly approved local CA.")},
    {"tls_hostname_mismatch",DVRText.Get("Certificate does not cover the configured server address.")},
    {"tls_key_mismatch",DVRText.Get("Certificate and private key do not match.")},
    {"tls_key_permissions",DVRText.Get("Private key must be a private file owned by this account (0600 on Mac/Linux).")},
    {"unprivileged_tls_port_required",DVRText.Get("Use a free HTTPS port above 1023, such as 8443, or an existing external TLS proxy.")},
    {"gateway_port_conflicts_backend",DVRText.Get("Port 3000 belongs to the backend. Choose a different HTTPS port.")},
    {"existing_login_requires_dashboard",DVRText.Get("Existing login policy was preserved. Use account management for changes.")},
    {"existing_state_requires_dashboard",DVRText.Get("Existing account or recordings preserved. Use the dashboard for management.")},
    {"saved_peer_missing",DVRText.Get("No saved approval credential. Existing account state was preserved; use account management for recovery.")},
    {"saved_peer_scope_mismatch",DVRText.Get("Saved approval does not match this server, installation or account. No credentials were replaced.")},
    {"saved_peer_lease_invalid",DVRText.Get("Saved approval lease is expired or invalid. Choose Renew Saved Approval.")},
    {"saved_peer_renewal_retry",DVRText.Get("Renewal did not finish. Retry Renew Saved Approval within 60 seconds; the prior operation is preserved.")},
    {"saved_peer_reapproval_required",DVRText.Get("Renewal requires owner reapproval. Existing credentials were preserved; contact support without resetting this installation.")},
    {"existing_tls_configuration",DVRText.Get("Existing TLS settings preserved. Use a reviewed certificate replacement.")}};
    // Any exception from Request, such as a timeout, closed pipe or bad JSON, shows the
    // connection-closed message. The finally block clears the password after every login attempt
    // and unlocks the controls.
    status.Text=code!=null&&states.ContainsKey(code)?states[code]:DVRText.Get("Setup request failed. Check certificate, consent and account approval; service was not started.");}}
  catch{status.Text=DVRText.Get("Setup connection closed. Reopen setup; do not assume authorization completed.");}
  finally{if(action=="password.configure")password.Clear();busy=false;controls.ForEach(c=>c.Enabled=true);}
 }
}
static class DVRText{
 /// <summary>
 /// Loose localization files live next to the program's base directory, and the preference is
 /// stored per user in the registry.
 /// </summary>
 const string PreferenceKey=@"Software\SeltaRel\HomeDVRDesktop";static readonly string Root=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"resources","desktop","localization");
 /// <summary>
 /// Static initializers run before the static constructor, so Languages is ready when Reload runs.
 /// The weak table keeps no bound control alive.
 /// </summary>
 internal static readonly Language[] Languages=LoadLanguages();static readonly ConditionalWeakTable<object,Binding> bindings=new ConditionalWeakTable<object,Binding>();static Dictionary<string,string> values=new Dictionary<string,string>();
 internal static string Locale="en-US";
 /// <summary>
 /// Read fresh on each access. A missing key or value, a non-string value or any registry error all
 /// give "Automatic".
 /// </summary>
 internal static string Selected{get{try{using(var key=Registry.CurrentUser.OpenSubKey(PreferenceKey))return key==null?"Automatic":(key.GetValue("Language","Automatic") as string??"Automatic");}catch{return "Automatic";}}}
 static DVRText(){Reload();}
 /// <summary>
 /// A loose file wins over the embedded desktop.zip entry at the same relative path. Either source
 /// over 4 MiB, or a missing resource or entry, throws.
 /// </summary>
 static string Read(string name){var file=Path.Combine(Root,name);if(File.Exists(file)){if(new FileInfo(file).Length>4194304)throw new IOException();return File.ReadAllText(file);}using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("desktop.zip")){if(stream==null)throw new FileNotFoundException();using(var archive=new ZipArchive(stream,ZipArchiveMode.Read)){var entry=archive.GetEntry("resources/desktop/localization/"+name);if(entry==null||entry.Length>4194304)throw new IOException();using(var reader=new StreamReader(entry.Open()))return reader.ReadToEnd();}}}
 /// <summary>
 /// On any failure the list is empty, so every locale resolves to en-US and Get returns its keys.
 /// </summary>
 static Language[] LoadLanguages(){try{return new JavaScriptSerializer().Deserialize<Language[]>(Read("languages.json"));}catch{return new Language[0];}}
 /// <summary>
 /// Matching tries exact locale ignoring case, then Chinese script, then Norwegian, then primary
 /// subtag. For example, zh-TW maps to zh-Hant and zh-CN to zh-Hans.
 /// </summary>
 internal static void Reload(){var requested=Selected;var culture=requested=="Automatic"?System.Globalization.CultureInfo.CurrentUICulture.Name:requested;var found=Languages.FirstOrDefault(x=>string.Equals(x.locale,culture,StringComparison.OrdinalIgnoreCase));
  if(found==null&&culture.StartsWith("zh",StringComparison.OrdinalIgnoreCase))found=Languages.FirstOrDefault(x=>x.locale==(culture.IndexOf("Hant",StringComparison.OrdinalIgnoreCase)>=0||culture.EndsWith("TW")||culture.EndsWith("HK")||culture.EndsWith("MO")?"zh-Hant":"zh-Hans"));
  // nb-NO and nn-NO both map to the "no" entry.
  if(found==null&&(culture=="nb-NO"||culture=="nn-NO"))found=Languages.FirstOrDefault(x=>x.locale=="no");
  // The first entry sharing the primary subtag wins, so fr-CA can fall back to any fr locale, and
  // with no match Locale becomes en-US.
  if(found==null)found=Languages.FirstOrDefault(x=>x.locale.Split('-')[0]==culture.Split('-')[0]);Locale=found==null?"en-US":found.locale;
  // The table is emptied first, so a failed or mismatched load leaves Get returning keys.
  values=new Dictionary<string,string>();
  // A file whose own locale field differs from Locale is ignored, and empty strings are skipped so
  // their keys show instead.
  try{var document=new JavaScriptSerializer{MaxJsonLength=4194304}.Deserialize<Dictionary<string,object>>(Read(Locale+".json"));if(document["locale"] as string!=Locale)return;foreach(var item in (Dictionary<string,object>)document["values"]){var text=item.Value as string;if(!string.IsNullOrEmpty(text))values[item.Key]=text;}}catch{}
 }
 /// <summary>
 /// An untranslated key is returned unchanged, so keys double as the fallback display text.
 /// </summary>
 internal static string Get(string key){string text;return values.TryGetValue(key,out text)?text:key;}
 internal static bool RTL{get{var item=Languages.FirstOrDefault(x=>x.locale==Locale);return item!=null&&item.direction=="rtl";}}
 /// <summary>
 /// Any earlier binding for the same object is replaced. Returning the object lets Bind sit inside
 /// field initializers.
 /// </summary>
 internal static T Bind<T>(T value,string key)where T:class{var binding=new Binding{Key=key,Last=Get(key)};bindings.Remove(value);bindings.Add(value,binding);var control=value as Control;var item=value as ToolStripItem;if(control!=null)control.Text=binding.Last;else if(item!=null)item.Text=binding.Last;return value;}
 /// <summary>
 /// Only text still equal to the last translation is replaced. A status label changed by Perform
 /// keeps its message when the language changes.
 /// </summary>
 static void Refresh(object value){Binding binding;if(!bindings.TryGetValue(value,out binding))return;var control=value as Control;var item=value as ToolStripItem;if((control!=null?control.Text:item!=null?item.Text:null)!=binding.Last)return;binding.Last=Get(binding.Key);if(control!=null)control.Text=binding.Last;else if(item!=null)item.Text=binding.Last;}
 /// <summary>
 /// Text boxes and raw-value controls stay left-to-right, and forms also mirror their layout in
 /// right-to-left languages. The walk recurses through all child controls.
 /// </summary>
 internal static void Apply(Control root){root.RightToLeft=root is TextBox||root.Tag as string=="odyssey.raw-value"?RightToLeft.No:RTL?RightToLeft.Yes:RightToLeft.No;var form=root as Form;if(form!=null)form.RightToLeftLayout=RTL;Refresh(root);foreach(Control child in root.Controls)Apply(child);}
 /// <summary>
 /// Tool strip items are handled separately and recurse into drop-down items.
 /// </summary>
 internal static void Apply(ToolStripItemCollection items){foreach(ToolStripItem item in items){item.RightToLeft=RTL?RightToLeft.Yes:RightToLeft.No;Refresh(item);var parent=item as ToolStripDropDownItem;if(parent!=null)Apply(parent.DropDownItems);}}
 /// <summary>
 /// An unknown locale is stored as "Automatic", and a registry error is ignored. Either way the
 /// table reloads and every open form is re-applied.
 /// </summary>
 internal static void Choose(string value){try{using(var key=Registry.CurrentUser.CreateSubKey(PreferenceKey))key.SetValue("Language",Languages.Any(x=>x.locale==value)?value:"Automatic");}catch{}Reload();foreach(Form form in Application.OpenForms)Apply(form);}
 /// <summary>
 /// Only an explicit known language on the /manage path with one of three fragments is rewritten.
 /// For example, "#shares" with de becomes "#shares&amp;language=de", and other URLs come back
 /// unchanged.
 /// </summary>
 internal static string DashboardURL(Uri url){if(Selected=="Automatic"||!Languages.Any(x=>x.locale==Selected)||url.AbsolutePath!="/manage"||!new[]{"#overview","#recordings","#shares"}.Contains(url.Fragment))return url.AbsoluteUri;return new UriBuilder(url){Fragment=url.Fragment.Substring(1)+"&language="+Selected}.Uri.AbsoluteUri;}
 /// <summary>
 /// Property names mirror the fields read from languages.json.
 /// </summary>
 internal sealed class Language{public string locale{get;set;}public string language{get;set;}public string direction{get;set;}}
 /// <summary>
 /// Key is the lookup key and Last the text most recently written, which Refresh compares against.
 /// </summary>
 sealed class Binding{internal string Key,Last;}
}
