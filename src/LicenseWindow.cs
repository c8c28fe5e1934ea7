/*
 * Shows the entitlement state and offers retrying the check, opening the subscription page,
 * logging in, or registering. Actions that can change the state rerun RefreshAsync and then
 * UpdateStatus, which rebuilds the text and button states from the shared runtime.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
namespace Melronex.Browser;
public sealed class LicenseWindow:Window
{
readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)};
readonly Button retry=new(){Content="再試行"},contract=new(){Content="サブスク契約画面を開く",Margin=new(0,10,0,0)},login=new(){Content="契約アカウントにログイン",Margin=new(0,10,0,0)};
public LicenseWindow()
{
Title="Melronex — 利用資格の確認";Width=560;SizeToContent=SizeToContent.Height;WindowStartupLocation=WindowStartupLocation.CenterScreen;
var panel=new StackPanel{Margin=new(24)};
panel.Children.Add(new TextBlock{Text="MELRONEX BROWSER",FontSize=22});
panel.Children.Add(status);panel.Children.Add(retry);panel.Children.Add(contract);panel.Children.Add(login);
var registration=new Button{Content="ユーザー登録",Margin=new(0,10,0,0)};
if(LicenseRuntime.Current.IsSite)registration.Visibility=Visibility.Collapsed;
registration.Click+=(_,_)=>RegistrationDialog.Show(this);
panel.Children.Add(registration);panel.Children.Add(new TextBlock{Text="起動登録ではシステムUUID、Windows SID、アプリ版・OS情報を送信します。会話同期は別途ログイン後に行います。",TextWrapping=TextWrapping.Wrap,Margin=new(0,16,0,0)});
Content=panel;
// The button stays disabled during the refresh, so repeated clicks cannot queue refreshes. It is
// enabled again even if the refresh throws.
retry.Click+=async(_,_)=>{retry.IsEnabled=false;try{await LicenseRuntime.Current.RefreshAsync();UpdateStatus();}finally{retry.IsEnabled=true;}};
contract.Click+=(_,_)=>{if(LicenseRuntime.Current.SubscriptionUrl is{} url)Process.Start(new ProcessStartInfo(url){UseShellExecute=true});};
// After the login dialog, the entitlement is fetched again and the status redrawn.
login.Click+=async(_,_)=>{ServerLoginDialog.Show(this);await LicenseRuntime.Current.RefreshAsync();UpdateStatus();};
Closed+=(_,_)=>((App)Application.Current).ExitIfNoWindows();
UpdateStatus();
}
public void UpdateStatus()
{
var runtime=LicenseRuntime.Current;
// Trial and contract lines appear only for a general profile that holds claims.
status.Text=runtime.Message+(runtime.IsSite||runtime.Claims is not{} claims?"":$"\n評価期限（UTC）: {claims.TrialExpiresAtUtc:u}\n契約状態: {claims.SubscriptionStatus}");
// Shown only for a general profile whose claims exist and refuse use. Null claims compare as not
// false and stay hidden.
contract.Visibility=runtime.IsSite||runtime.Claims?.Allowed!=false?Visibility.Collapsed:Visibility.Visible;contract.IsEnabled=runtime.SubscriptionUrl!=null;
// A site profile can always log in; a general profile only once claims exist.
login.Content=runtime.IsSite?"サイトにログイン":"契約アカウントにログイン";login.IsEnabled=runtime.IsSite||runtime.Claims!=null;
// Explains why a visible subscription button is disabled.
if(contract.Visibility==Visibility.Visible&&!contract.IsEnabled)status.Text+="\n契約ページのURLがサーバーに設定されていません。";
}
}
