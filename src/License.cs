/*
 * Decides whether the browser may be used by fetching a signed entitlement from the configured
 * server, checking it against an embedded public key and this device's identity, and caching it
 * protected per profile for offline use. Refresh, startup reset, input-policy restore and login
 * preparation take a one-slot semaphore, so they run one at a time. A server-signed or external
 * time plus the monotonic tick count gives a clock that expiry checks use instead of the local
 * clock. Reassess turns the claims and the block flag into Allowed and raises Changed, and Attach
 * adds device and entitlement headers to later server requests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Melronex.Browser;
public sealed class LicenseRuntime:IDisposable
{
/// <summary>
/// Reassess treats a held slot (CurrentCount 0) as a reason to raise Changed even when nothing
/// flipped.
/// </summary>
readonly SemaphoreSlim serial=new(1,1);
readonly HttpClient http;
readonly CancellationTokenSource shutdown=new();
/// <summary>
/// Created once per instance and sent in every signed request built by StartupRequest.
/// </summary>
readonly string startupId;
/// <summary>
/// anchorUtc is a trusted time and anchorTick the TickCount64 read at that moment. useBlocked
/// forces Allowed false in Reassess whatever the claims say, and lastCloudAllowed lets Reassess
/// notice a change in CloudAllowed.
/// </summary>
DeviceIdentity device;LicenseSettings settings;SignedLicense envelope;long anchorTick;DateTimeOffset? anchorUtc;bool useBlocked;bool lastCloudAllowed;SiteSession siteSession;
readonly InputPolicyStore inputPolicyStore=new(Protect.Read,Protect.Write);
// Redirects are not followed, so a signed entitlement only comes from the configured server.
LicenseRuntime(){http=new(new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(20)};startupId=Guid.NewGuid().ToString("N");}
public bool Allowed{get;private set;}
public bool DevelopmentMode{get;private set;}
public bool IsSite=>ServiceProfiles.Selected?.Mode=="site";
public bool PaidRequested{get;private set;}
public bool LocalAllowed=>EditionPolicy.LocalAllowed(IsSite,Allowed);
public bool PaidFeatures=>EditionPolicy.PaidFeatures(IsSite,PaidRequested,CloudAllowed,ServerSync.Current.IsAuthenticated);
public void SelectEdition(bool paid){PaidRequested=paid;Changed?.Invoke();}
/// <summary>
/// Clears every verified result and blocks use until the next RefreshAsync. Reassess is not called,
/// so Changed is not raised here. Clearing settings makes LoadSettings read them again.
/// </summary>
public async Task ResetForStartupAsync()
{
await serial.WaitAsync();
try
{
inputPolicyStore.BeginStartup();
Allowed=false;
useBlocked=true;
settings=null;Claims=null;envelope=null;siteSession=null;anchorUtc=null;DevelopmentMode=false;
ServerSync.Current.ResetForStartup();
}
finally{serial.Release();}
}
static string SiteSessionFile=>Path.Combine(DeviceIdentity.Folder,"site-session-"+ServiceProfiles.Selected.Id+".bin");
/// <summary>
/// Needs a verified clock as well as claims, so this is false before the first time anchor and
/// after a startup reset.
/// </summary>
public bool CloudAllowed=>!DevelopmentMode&&Allowed&&Claims is{} a&&VerifiedNow is{} now&&LicensePolicy.CanUseCloud(a,now);
public string ServerUrl=>settings?.ServerUrl??"https://www.melronex.com/gemini-hooks/";
public LicenseClaims Claims{get;private set;}
public InputPolicy InputRestrictions=>inputPolicyStore.Current;
public bool ManagedInputEnabled=>EditionPolicy.ManagedInputEnabled(IsSite,PaidRequested);
public InputPolicy EffectiveInputRestrictions=>ManagedInputEnabled?inputPolicyStore.Effective:null;
public bool HasCachedMicrophoneRestriction=>inputPolicyStore.Current?.BlockMicrophone==true||inputPolicyStore.Failed;
public DateTimeOffset? LastInputPolicyCheck{get;private set;}
public void FreezeInputPolicy()=>inputPolicyStore.Freeze();
static string InputPolicyFile=>Path.Combine(DeviceIdentity.Folder,"input-policy-"+(ServiceProfiles.Selected?.Id??"general")+".bin");
public async Task RestoreInputPolicyAsync()
{
await serial.WaitAsync();
// LoadSettings must run before RestoreInputPolicy, because Verify reads settings and device.
try{LoadSettings();device??=await Task.Run(DeviceIdentity.Load);RestoreInputPolicy();}
finally{serial.Release();}
}
void RestoreInputPolicy()
{
inputPolicyStore.Restore(InputPolicyFile,value=>Verify(value));
if(inputPolicyStore.Failed)SupportLog.Current.Write("InputPolicyCacheRejected","Warning");
}
void AcceptInputPolicy(SignedLicense signed)
{
// When managed input is off or the store is frozen, nothing is accepted and LastInputPolicyCheck
// keeps its old value.
if(!ManagedInputEnabled||inputPolicyStore.Frozen)return;
inputPolicyStore.Accept(InputPolicyFile,signed,value=>Verify(value));
LastInputPolicyCheck=DateTimeOffset.Now;
var current=inputPolicyStore.Effective;
SupportLog.Current.Write("InputPolicyReceived","Information",null,null,new{Revision=current?.Revision,BlockFiles=current?.BlockFiles,BlockMicrophone=current?.BlockMicrophone},null);
}
public string Message{get;private set;}
public event Action Changed;
public static string AppVersion=>typeof(LicenseRuntime).Assembly.GetName().Version.ToString(3);
/// <summary>
/// Example: with anchorUtc at 12:00:00 and 90,000 ms of ticks since the anchor, this gives
/// 12:01:30. Math.Max keeps the result from falling before the anchor. It is null until a time has
/// been anchored.
/// </summary>
public DateTimeOffset? VerifiedNow=>anchorUtc?.AddMilliseconds(Math.Max(0,Environment.TickCount64-anchorTick));
public string SubscriptionUrl=>IsSite?null:SafeLink(Claims?.SubscriptionUrl)??"https://www.melronex.com/gemini-hooks/billing/";
public string DownloadUrl
{
get
{
// A link is offered only when the claims report a newer version at the verified time, and only if
// it passes SafeLink.
if(Claims is not{} a||VerifiedNow is not{} now||!LicensePolicy.NewVersion(a,AppVersion,now))return null;
return SafeLink(a.DownloadUrl);
}
}
string SafeLink(string url)
{
// Accepts only absolute https links without user info whose host is in the allowed list. While
// settings are not loaded, the check fails and null is returned.
return Uri.TryCreate(url,UriKind.Absolute,out var uri)&&uri.Scheme=="https"&&uri.UserInfo.Length==0&&settings?.AllowedLinkHosts.Contains(uri.Host,StringComparer.OrdinalIgnoreCase)==true?uri.AbsoluteUri:null;
}
/// <summary>
/// Each profile gets its own cache name, so the entitlements of different profiles do not overwrite
/// each other.
/// </summary>
static string CacheFile=>Path.Combine(DeviceIdentity.Folder,ServiceProfiles.Selected is{} profile?"entitlement-"+profile.Id+".bin":"entitlement.bin");
void LoadSettings()
{
if(settings!=null)return;
using var stream=typeof(LicenseRuntime).Assembly.GetManifestResourceStream("Melronex.Browser.license-settings.json");
var configured=(JsonSerializer.Deserialize<LicenseSettings>(stream)??throw new IOException("起動認証の設定がありません。"));
// A selected profile replaces the server URL and limits the allowed link hosts to that server's
// host.
if(ServiceProfiles.Selected is{} profile)configured=configured with{ServerUrl=profile.ServerUrl,AllowedLinkHosts=[new Uri(profile.ServerUrl).Host]};
// RefreshAsync turns this IOException into development mode.
if(!Uri.TryCreate(configured.ServerUrl,UriKind.Absolute,out var uri)||uri.Scheme!="https"||uri.UserInfo.Length!=0||uri.Query.Length!=0||uri.Fragment.Length!=0||string.IsNullOrWhiteSpace(configured.ServerPublicKey))throw new IOException("起動認証サーバーの公開鍵を組み込んだ配布版が必要です。");
// A malformed key fails here at load time. The exception is not an IOException, so RefreshAsync
// reports it through its general failure path instead of development mode.
using var check=ECDsa.Create();check.ImportFromPem(configured.ServerPublicKey);
// There is exactly one trailing slash, so callers can append relative paths and Attach can compare
// prefixes by plain string.
settings=configured with{ServerUrl=uri.AbsoluteUri.TrimEnd('/')+"/"};
}
public async Task RefreshAsync()
{
await serial.WaitAsync();
try
{
// Without an embedded server key nothing can be verified: development mode keeps LoadSettings'
// message and use stays refused.
try{LoadSettings();}catch(IOException e){DevelopmentMode=true;Allowed=false;Message=e.Message;return;}
device??=await Task.Run(DeviceIdentity.Load);
// A site session saved by an earlier login is read back only while none is held in memory.
if(IsSite&&siteSession==null&&File.Exists(SiteSessionFile))siteSession=JsonSerializer.Deserialize<SiteSession>(Protect.Read(SiteSessionFile));
if(IsSite&&siteSession==null){Claims=null;envelope=null;useBlocked=true;Message="サイトにログインしてください。";Reassess();return;}
// A fresh 32-byte nonce is signed into the request, and Verify checks it in the response. The
// cached path below has no nonce to check.
var nonce=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
SignedLicense signed;
try
{
using var message=new HttpRequestMessage(HttpMethod.Post,ServerUrl+"hooks/browser/entitlement"){Content=LicensePolicy.RequestContent(new{Request=StartupRequest(nonce)})};
message.Headers.Add("Hardware-UUID",device.HardwareUuid);
message.Headers.Add("Windows-User-SID",device.WindowsUserSid);
if(siteSession!=null)message.Headers.Authorization=new("Bearer",siteSession.Token);
using var response=await http.SendAsync(message,shutdown.Token);
// Dropping the session also deletes the cached entitlement, so a rejected site login cannot fall
// back to the offline copy.
if(IsSite&&response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden){RejectSiteSession();Message="サイトの認証が無効になりました。再ログインしてください。";Reassess();return;}
response.EnsureSuccessStatusCode();
signed=await response.Content.ReadFromJsonAsync<SignedLicense>(shutdown.Token)??throw new IOException("利用資格の応答が不正です。");
}
// Only an unreachable server falls back to the cache; an HTTP error status is a refusal.
catch(Exception e)when(e is HttpRequestException{StatusCode:null} or TaskCanceledException)
{
var cached=File.Exists(CacheFile)?JsonSerializer.Deserialize<SignedLicense>(Protect.Read(CacheFile)):null;
var claims=cached==null?null:Verify(cached);
if(claims==null){Claims=null;envelope=null;useBlocked=true;Message="起動認証サーバーに接続できません。接続を確認して再試行してください。";Reassess();return;}
// Without a time verified earlier in this run, the grace is measured against external time;
// with no sources configured this throws and use is refused.
if(anchorUtc==null){var now=await ExternalTime.ReadAsync(settings.TimeSources??[],shutdown.Token);anchorTick=Environment.TickCount64;anchorUtc=now;}
// The input policy is restored from its cache because nothing new was received.
envelope=cached;Claims=claims;useBlocked=false;RestoreInputPolicy();
Message=$"サーバーに接続できないため、保存済みの利用資格を {claims.OfflineValidUntilUtc.ToLocalTime():yyyy/MM/dd HH:mm} まで使用します。";
Reassess();return;
}
var verified=Verify(signed,nonce);
// The server's signed time becomes the clock base for all later expiry checks in this run.
anchorTick=Environment.TickCount64;anchorUtc=verified.ServerTimeUtc;
// A refusal counts as a block, so Reassess keeps the server's reason in Message.
envelope=signed;Claims=verified;useBlocked=!verified.Allowed;
// The signed envelope is cached rather than the claims, so the offline path can verify it again. A
// refused entitlement is cached too.
Directory.CreateDirectory(DeviceIdentity.Folder);Protect.Write(CacheFile,JsonSerializer.SerializeToUtf8Bytes(signed));
// A stored site session the server has just accepted also carries the conversation sync.
if(IsSite&&!ServerSync.Current.IsAuthenticated)ServerSync.Current.UseSiteSession(ServerUrl,siteSession.UserId,siteSession.Token,siteSession.DisplayName);
// A rejected input policy is only logged and does not block use.
try{AcceptInputPolicy(signed);}catch(Exception e){SupportLog.Current.Write("InputPolicyRejected","Warning",null,null,null,e);}
Message=verified.Allowed?"利用資格を確認しました。":"利用資格がありません（"+verified.Reason+"）。";
Reassess();
}
catch(Exception e)
{
// This catches other failures, including the edition mismatch thrown by Verify. IOException and
// InvalidDataException keep their own message; any other error shows a generic retry text.
Claims=null;envelope=null;useBlocked=true;Allowed=false;
Message=e is IOException or InvalidDataException?e.Message:"利用資格を確認できませんでした。接続を確認して再試行してください。";
SupportLog.Current.Write("LicenseRefreshFailed","Warning",null,null,null,e);
Reassess();
}
finally{serial.Release();}
}
LicenseClaims Verify(SignedLicense value,string nonce=null)
{
// Binds the entitlement to the server key, the server URL and this device's UUID, SID and public
// key.
var verified=LicensePolicy.Verify(value,settings.ServerPublicKey,settings.ServerUrl,device.HardwareUuid,device.WindowsUserSid,device.PublicKey,nonce);
// A site profile accepts only claims whose Reason is "site", and a general profile rejects those
// claims.
if(IsSite!=(verified.Reason=="site"))throw new IOException("サービス種別と利用資格が一致しません。");
return verified;
}
SignedLicense StartupRequest(string nonce)=>LicensePolicy.Sign(new
{StartupId=startupId,Nonce=nonce,Uuid=device.HardwareUuid,WindowsUserSid=device.WindowsUserSid,PublicKey=device.PublicKey,AppVersion,OsVersion=Environment.OSVersion.VersionString,Architecture=System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()},device.Key);
/// <summary>
/// Only building the signed request holds the semaphore. The network login runs after the release,
/// so a refresh can proceed meanwhile.
/// </summary>
public async Task LoginGeneralAsync(string loginId,string password)
{
SignedLicense request;
await serial.WaitAsync();
try
{
LoadSettings();
device??=await Task.Run(DeviceIdentity.Load);
request=StartupRequest(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant());
}
finally{serial.Release();}
await ServerSync.Current.LoginAsync(ServerUrl,loginId,password,request);
}
/// <summary>
/// Deletes both files, so neither the session nor the offline cache survives. Setting Message and
/// calling Reassess are left to the callers.
/// </summary>
void RejectSiteSession()
{
siteSession=null;Claims=null;envelope=null;useBlocked=true;Allowed=false;
if(File.Exists(SiteSessionFile))File.Delete(SiteSessionFile);
if(File.Exists(CacheFile))File.Delete(CacheFile);
}
public void SiteAuthenticationRejected()
{
// Does nothing for a general profile.
if(!IsSite)return;
RejectSiteSession();Message="サイトの認証が無効になりました。再ログインしてください。";Reassess();
}
/// <summary>
/// Trades an ID and password for a site session, hands it to sync and stores it protected. This
/// method does not fetch the entitlement.
/// </summary>
public async Task LoginSiteAsync(string loginId,string password)
{
LoginDiagnostics.Step("サイトのID・パスワード認証");
await serial.WaitAsync();
try
{
LoadSettings();
if(!IsSite)throw new IOException("サイトを選択してください。");
device??=await Task.Run(DeviceIdentity.Load);
var request=Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
using var message=new HttpRequestMessage(HttpMethod.Post,ServerUrl+"hooks/browser/site-login"){Content=LicensePolicy.RequestContent(new{LoginId=loginId,Password=password,Request=StartupRequest(request)})};
message.Headers.Add("Hardware-UUID",device.HardwareUuid);
using var response=await http.SendAsync(message);
LoginDiagnostics.Response(response,ServerUrl+"hooks/browser/site-login");
SupportLog.Current.Write("SiteLoginResponse","Information",null,null,new{Profile=ServiceProfiles.Selected?.Id,Status=(int)response.StatusCode},null);
if(response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
{
RejectSiteSession();
throw new IOException("サイトで認証できません。ID・パスワード・アカウント状態を確認してください。");
}
response.EnsureSuccessStatusCode();
var session=await response.Content.ReadFromJsonAsync<SiteSession>()??throw new IOException();
// Accepts a session only with a GUID user id and a 43-character URL-safe token; otherwise it
// throws.
if(!Guid.TryParse(session.UserId,out _)||!Regex.IsMatch(session.Token,"^[A-Za-z0-9_-]{43}$"))throw new IOException();
ServerSync.Current.UseSiteSession(ServerUrl,session.UserId,session.Token,session.DisplayName);
siteSession=session;
LoginDiagnostics.Step("サイト認証情報の保存");
Protect.Write(SiteSessionFile,JsonSerializer.SerializeToUtf8Bytes(session));
}
finally{serial.Release();}
}
public void Reassess()
{
// Development mode returns early, which keeps the load error message and Allowed false. Otherwise
// Allowed needs no block, claims, a verified time and CanUse at that time.
if(DevelopmentMode)return;var reachable=!useBlocked&&Claims is{} claims&&VerifiedNow is{} now&&LicensePolicy.CanUse(claims,now);
// Paths that set the block flag keep their own message. This text applies only when the flag is
// clear but the claims or the time fail.
if(!reachable&&!useBlocked)Message="利用資格または障害時猶予の期限を確認できません。サーバーへ再接続してください。";
var changed=Allowed!=reachable;Allowed=reachable;
var cloudChanged=lastCloudAllowed!=CloudAllowed;lastCloudAllowed=CloudAllowed;
// Inside RefreshAsync the semaphore is held, so Changed fires even when Allowed stays the same and
// subscribers see the new Message.
if(changed||cloudChanged||serial.CurrentCount==0)Changed?.Invoke();
}
public void Attach(HttpRequestMessage request,bool login=false)
{
// Before any entitlement exists, only the login endpoint gets device headers, and without the
// license header.
if(login&&settings!=null&&device!=null&&envelope==null&&request.RequestUri?.AbsoluteUri==settings.ServerUrl+"hooks/browser/login")
{
request.Headers.Add("Hardware-UUID",device.HardwareUuid);
request.Headers.Add("Windows-User-SID",device.WindowsUserSid);
return;
}
// Any other request needs loaded settings, a device, an envelope, a URL under the configured
// server, and Allowed unless login is set; otherwise this throws.
if(settings==null||device==null||envelope==null||request.RequestUri is not{} uri||!uri.AbsoluteUri.StartsWith(settings.ServerUrl,StringComparison.Ordinal)||!(login||Allowed))throw new IOException("利用資格を確認してからサーバーに接続してください。");
request.Headers.Add("Hardware-UUID",device.HardwareUuid);
request.Headers.Add("Windows-User-SID",device.WindowsUserSid);
request.Headers.Add("Melronex-License",LicensePolicy.Base64Url(JsonSerializer.SerializeToUtf8Bytes(envelope)));
}
public void Dispose()
{
shutdown.Cancel();
device?.Dispose();
http.Dispose();
}
/// <summary>
/// The constructor is private, so this is the only instance.
/// </summary>
public static LicenseRuntime Current{get;}=new();
sealed record SiteSession(string Token,string UserId,string DisplayName);
}
