/*
 * Runs the AI request workflow against a chat page hosted in WebView2. HistoryInsertRequest puts a
 * JSON-serialized request into a browser script and parses what the script returns.
 * AiRequestDialog holds the dialog's controls and state: it builds a request, shows it for
 * approval, inserts it into the chat input and records it in request. Later, captured turns are
 * matched to that request by its id marker, and the edited answer is saved as a file or registered
 * as a template.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Melronex.Browser;

public partial class MainWindow
{
    private sealed class HistoryInsertRequest
    {
        public CoreWebView2 core;

        /// <summary>
        /// ExecuteScriptAsync returns the script's result as JSON text. Parsing it gives a
        /// JsonDocument that the caller owns and must dispose.
        /// </summary>
        internal async Task<JsonDocument> Run(object request) =>
            JsonDocument.Parse(await core.ExecuteScriptAsync(BrowserScripts.HistoryInsert().Replace("__MELRONEX_HISTORY_REQUEST__", JsonSerializer.Serialize(request))));
    }

    private sealed partial class AiRequestDialog
    {
        public ComboBox sourceChoice;
        public List<(string Name, string Text)> sources;
        public TextBox sourceText;
        public bool generateTemplate;
        public MainWindow owner;
        public TextBlock status;
        public WrapPanel commands;
        public CoreWebView2 core;
        public CaptureProvider provider;
        public AiTemplate template;
        public TextBox conditions;
        public Window dialog;
        public AiRequest request;
        public TextBox output;
        public TabControl tabs;

        internal void OnSourceChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, and the combo box may list more items
            // than sources does, so both bounds are checked before indexing.
            if (sourceChoice.SelectedIndex >= 0 && sourceChoice.SelectedIndex < sources.Count)
                sourceText.Text = sources[sourceChoice.SelectedIndex].Text;
        }

        internal void AddCommand(string label, Func<Task> action)
        {
            var command = new AiCommand { owner = this, action = action };
            command.button = new Button { Content = label, Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(3) };
            // The help text depends on the label's leading ① or ②. Any other label gets either the
            // template-registration text or the file-save text, depending on generateTemplate.
            AiHelp.Attach(command.button, label.StartsWith("①")
                ? "対象・条件を入力してから押します。依頼文を確認し、承認するとチャット入力欄へ挿入します。その後、AIのチャット画面でご自身で送信してください。"
                : label.StartsWith("②")
                    ? "①の依頼をチャット画面で送信し、回答が完成してから押します。対応する回答を取得し、「結果・編集」に表示します。取得できない場合は回答をコピーして貼り付けてください。"
                    : generateTemplate
                        ? "②で取得したプロンプトを「結果・編集」で確認・修正してから押します。名前・用途・対象LLMを設定し、繰り返し使えるプロンプトとして登録します。"
                        : "②で取得した回答を「結果・編集」で確認・修正してから押します。Word・文章・コード・CSVなど、用途に応じたファイルとしてPCに保存します。");
            command.button.Click += command.OnClick;
            commands.Children.Add(command.button);
        }

        internal async Task InsertRequestAsync()
        {
            // Refuses to insert if the window's active WebView has changed, or if the current URL
            // now maps to a different provider than the one the dialog opened with.
            if (owner.Web.CoreWebView2 != core || CaptureProvider.ForUrl(core.Source)?.Name != provider.Name)
                throw new InvalidOperationException("元のLLMタブへ戻ってください。");
            var built = AiWorkspace.Build(template, provider.Name, core.Source, sourceText.Text, conditions.Text);
            var preview = new Window
            {
                Owner = dialog,
                Title = "送信する依頼文を確認",
                Width = 780,
                Height = 580,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            var panel = new DockPanel { Margin = new Thickness(12) };
            var accept = new Button { Content = "確認した依頼をチャット入力欄へ入れる", Padding = new Thickness(12, 8, 12, 8) };
            DockPanel.SetDock(accept, Dock.Bottom);
            panel.Children.Add(accept);
            panel.Children.Add(new TextBox
            {
                Text = built.Text,
                IsReadOnly = true,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            });
            accept.Click += (_, _) => preview.DialogResult = true;
            preview.Content = panel;
            // Closing the preview without accepting inserts nothing and leaves the previous
            // request in place.
            if (preview.ShowDialog() != true) return;
            if (!owner.RequirePaid("AI活用")) return;
            // Serializing the id makes it a quoted JavaScript string literal before it is stored
            // in a page global.
            await core.ExecuteScriptAsync("window.__melronexAiRequestId=" + JsonSerializer.Serialize(built.Id) + ";");
            await owner.InsertAiText(core, built.Text);
            // The request is replaced only after insertion succeeds, and the output is cleared so
            // an older answer is not saved against the new request.
            request = built;
            output.Clear();
            status.Text = "入力しました。LLM画面で送信し、回答が完成したら「② AIの回答を取得／② 生成プロンプトを取得」を押してください。この依頼には追加指示を重ねません。";
        }

        /// <summary>
        /// Needs request to be set by InsertRequestAsync first. Uses UserPrompt when it is present,
        /// otherwise Prompt, and matches the id marker by ordinal comparison.
        /// </summary>
        internal bool IsCurrentRequestTurn(CapturedTurn t) =>
            (t.UserPrompt ?? t.Prompt).Contains("[MELRONEX AI REQUEST " + request.Id + "]", StringComparison.Ordinal);

        internal Task SaveResult()
        {
            if (string.IsNullOrWhiteSpace(output.Text))
                throw new InvalidOperationException("結果欄に回答を取り込むか貼り付けてください。");
            if (generateTemplate)
            {
                // Registers the output as a new template with a fresh 32-hex-digit id and the name
                // Purpose + "用". Its format comes from the matching purpose, or "文章" when none
                // matches.
                new AiTemplateWindow(
                    dialog,
                    () => owner.RequirePaid("プロンプトの管理"),
                    new AiTemplate(
                        Guid.NewGuid().ToString("N"),
                        template.Purpose + "用",
                        template.Purpose,
                        provider.Name,
                        output.Text,
                        AiWorkspace.Purposes.FirstOrDefault(p => p.Name == template.Purpose)?.Format ?? "文章",
                        false,
                        0)).ShowDialog();
                owner.RefreshAiTemplates();
            }
            else
            {
                owner.SaveAiResult(dialog, template, provider.Name, request, output.Text);
            }
            // The work is synchronous; a completed task is returned so the method fits
            // AddCommand's Func<Task>.
            return Task.CompletedTask;
        }
    }
}
