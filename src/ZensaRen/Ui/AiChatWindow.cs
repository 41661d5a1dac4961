/*
 * Builds a WPF chat window that sends the user's question about the open project to an AI provider
 * and shows the exchange as bubbles in a scrolling transcript. The footer edits a per-provider
 * key, model and address, which SaveFields and SaveSettings copy into an AiSettings object before
 * each send, model fetch and close; Send and LoadModels then build an AiConnection from those
 * settings. Client.Ask and AiClient.ListModels run on the thread pool, and their results, status
 * lines and streamed pieces are posted back through the Dispatcher before any control is touched.
 * The busy flag, the cancellation source and the current AiChat are shared by Send, Cancel,
 * NewChat, LoadChat and the history menu, and busy blocks sending, new chats and loading while an
 * answer runs.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ZensaRen.Ai;
using UiStrings = Localization.UiStrings;
using WindowBranding = Licensing.WindowBranding;

namespace ZensaRen.Ui;

/// <summary>The AI assistant window: a conversation about the open project with the chosen provider. Asks on a
/// background thread and brings the answer back on the dispatcher.</summary>
public class AiChatWindow : Window
{
    /// <summary>
    /// Loaded once per window; it is the single store the footer fields are written into, and it is
    /// saved to disk by SaveSettings.
    /// </summary>
    private readonly AiSettings settings;
    /// <summary>
    /// Keeps the conversation context sent to the provider; Reset and LoadTranscript replace that
    /// context without touching the visible transcript.
    /// </summary>
    private readonly AiClient client;
    /// <summary>
    /// Shared by every window instance, so the colour strings are parsed into brushes only once.
    /// </summary>
    private static readonly Brush youBrush = BetaDialog.CreateBrush(UiStrings.AiYouBubbleColor), aiBrush = BetaDialog.CreateBrush(UiStrings.AiBubbleColor),
        aiIcon = BetaDialog.CreateBrush(UiStrings.AiTagColor);
    private readonly StackPanel transcript = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
    private readonly ScrollViewer scroll;
    private readonly TextBox input;
    private readonly Button sendButton;
    private readonly PasswordBox keyBox;
    private readonly ComboBox providerBox, modelBox;
    private readonly TextBox urlBox;
    private readonly TextBlock urlLabel;
    private readonly Hyperlink keyLink;
    /// <summary>
    /// The provider whose key and model are currently shown in the boxes, so SelectionChanged can
    /// store them under the right name before loading another provider's values.
    /// </summary>
    private AiProvider? selectedProvider;
    private readonly CheckBox allowBox, askBox, streamBox, useProject;
    private readonly TextBlock footnote;
    private readonly WrapPanel suggestions;
    /// <summary>
    /// True from the moment a question is sent until its continuation calls SetBusy(false); it
    /// switches the send button to a cancel button and blocks other actions.
    /// </summary>
    private bool busy;
    private string? lastProvider;                       // who's holding the current conversation (may differ from the selection)
    /// <summary>
    /// Points at the source of the latest send only; each send's callbacks keep their own
    /// reference, so they check the right token even after a newer send replaces this field.
    /// </summary>
    private CancellationTokenSource? cancel;
    /// <summary>
    /// Receives both turns of each successful exchange and is saved after each one; NewChat,
    /// LoadChat and DeleteChat_Click replace it.
    /// </summary>
    private AiChat chat = null!;                       // the open thread (live chat)

    public AiChatWindow(AiRevitBridge bridge, IntPtr owner, string projectTitle)
    {
        settings = AiSettings.Load();
        chat = AiChat.New();
        // Every tool call the client makes is forwarded to the bridge with a wait time that
        // AiClient.ToolWait picks from the tool's name.
        client = new AiClient((name, args, allowChanges) => bridge.Run(name, args, allowChanges, AiClient.ToolWait(name)));

        Title = UiStrings.AiWinTitle;
        WindowBranding.ApplyIcon(this);
        Width = 800; Height = 720; MinWidth = 600; MinHeight = 520;
        // A zero handle means there is no owning window, so the window is centred on the screen
        // and no owner is set below.
        WindowStartupLocation = owner != IntPtr.Zero ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily(UiStrings.FontUi);
        FontSize = 13;
        Background = Brushes.White;
        UseLayoutRounding = true;
        if (owner != IntPtr.Zero) new WindowInteropHelper(this).Owner = owner;

        var root = new DockPanel { LastChildFill = true };

        // Header
        var header = new Border { Background = BetaDialog.Navy, Padding = new Thickness(16, 12, 16, 12) };
        var headerStack = new StackPanel();
        headerStack.Children.Add(new TextBlock { Text = UiStrings.AiHeader, Foreground = Brushes.White, FontSize = 16, FontWeight = FontWeights.SemiBold });
        headerStack.Children.Add(new TextBlock
        {
            Text = UiStrings.AiRootedIn + (string.IsNullOrEmpty(projectTitle) ? UiStrings.AiNoProject : projectTitle) + UiStrings.AiRootedCloser,
            Foreground = new SolidColorBrush(Color.FromArgb(217, 255, 255, 255)), FontSize = 12, TextWrapping = TextWrapping.Wrap,
        });
        header.Child = WindowBranding.WrapWithIcon(headerStack);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        // Footer – provider / model / key and the safety switches.
        var footer = new Border { Background = BetaDialog.FooterBg, BorderBrush = BetaDialog.Line, BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(14, 8, 14, 10) };
        var footerStack = new StackPanel();

        var row1 = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 6) };
        row1.Children.Add(MutedLabel(UiStrings.AiProvider));
        providerBox = new ComboBox { Width = 200, Margin = new Thickness(6, 0, 14, 0) };
        foreach (var p in AiProvider.All) providerBox.Items.Add(p);
        row1.Children.Add(providerBox);
        row1.Children.Add(MutedLabel(UiStrings.AiModel));
        modelBox = new ComboBox { Width = 210, IsEditable = true, Margin = new Thickness(6, 0, 0, 0),
            ToolTip = UiStrings.AiModelTooltip };
        row1.Children.Add(modelBox);
        var refreshModels = new Button { Content = UiStrings.AiRefreshModels, Width = 28, Margin = new Thickness(4, 0, 0, 0), Padding = new Thickness(0),
            ToolTip = UiStrings.AiRefreshModelsTooltip };
        // The button is passed in so LoadModels can disable it while the request runs and enable
        // it again when the answer comes back.
        refreshModels.Click += (_, _) => LoadModels(refreshModels);
        row1.Children.Add(refreshModels);
        footerStack.Children.Add(row1);

        var row2 = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 0, 0, 6) };
        row2.Children.Add(MutedLabel(UiStrings.AiKey));
        keyBox = new PasswordBox { Width = 250, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(4, 2, 4, 2), Margin = new Thickness(6, 0, 6, 0) };
        row2.Children.Add(keyBox);
        var keyLinkHost = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 14, 0) };
        keyLink = new Hyperlink(new Run(UiStrings.AiGetKey)); keyLink.Click += OpenKeyPage;
        keyLinkHost.Inlines.Add(keyLink);
        row2.Children.Add(keyLinkHost);
        urlLabel = MutedLabel(UiStrings.AiAddress);
        row2.Children.Add(urlLabel);
        urlBox = new TextBox { Width = 260, Text = settings.CustomUrl, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(4, 2, 4, 2),
            ToolTip = UiStrings.AiAddressTooltip };
        row2.Children.Add(urlBox);
        footerStack.Children.Add(row2);

        providerBox.SelectionChanged += (_, _) => SelectionChanged();
        // Setting the selection raises SelectionChanged right away, while footnote is still
        // unassigned and selectedProvider is still null, so that handler skips SaveFields and
        // guards the footnote.
        providerBox.SelectedItem = settings.Current;   // also loads the matching key / model

        var row3 = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        allowBox = new CheckBox { Content = UiStrings.AiAllowChanges, IsChecked = settings.AllowChanges, Margin = new Thickness(0, 0, 16, 0),
            ToolTip = UiStrings.AiAllowTooltip };
        askBox = new CheckBox { Content = UiStrings.AiAskBeforeChanges, IsChecked = settings.AskBeforeChanges, Margin = new Thickness(0, 0, 16, 0),
            ToolTip = UiStrings.AiAskTooltip };
        streamBox = new CheckBox { Content = UiStrings.AiStream, IsChecked = settings.Stream,
            ToolTip = UiStrings.AiStreamTooltip };
        // The "ask before changes" option only matters when changes are allowed, so it follows the
        // allow box.
        allowBox.Checked += (_, _) => askBox.IsEnabled = true;
        allowBox.Unchecked += (_, _) => askBox.IsEnabled = false;
        // Syncs the starting state, since the handlers above were attached after IsChecked was
        // already set and never ran for it.
        askBox.IsEnabled = allowBox.IsChecked == true;
        row3.Children.Add(allowBox);
        row3.Children.Add(askBox);
        row3.Children.Add(streamBox);
        footerStack.Children.Add(row3);

        var row4 = new DockPanel { LastChildFill = true };
        // Right-docked children stack inward in the order they are added, so Close ends up
        // rightmost, then New, then History, and the footnote fills the space left over.
        var close = BetaDialog.CreateButton(UiStrings.AiClose, false, null); close.Click += (_, _) => Close(); DockPanel.SetDock(close, Dock.Right); row4.Children.Add(close);
        var newChat = BetaDialog.CreateButton(UiStrings.AiNew, false, null); newChat.Click += BtnNew_Click; DockPanel.SetDock(newChat, Dock.Right); row4.Children.Add(newChat);
        var history = BetaDialog.CreateButton(UiStrings.AiHistory, false, null); history.ToolTip = UiStrings.AiHistoryTooltip; history.Click += BtnHistory_Click; DockPanel.SetDock(history, Dock.Right); row4.Children.Add(history);
        footnote = new TextBlock { Foreground = BetaDialog.Muted, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        row4.Children.Add(footnote);
        footerStack.Children.Add(row4);

        footer.Child = footerStack;
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);

        // Composer
        var composer = new StackPanel { Margin = new Thickness(12, 0, 12, 10) };
        suggestions = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (label, prompt, withProject) in Suggestions)
        {
            var chip = BetaDialog.SmallButton(label, prompt);
            chip.Margin = new Thickness(0, 0, 6, 4);
            // Input and useProject are assigned further down in the constructor; this is safe
            // because the handler only runs on a click, after construction is finished.
            chip.Click += (_, _) =>
            {
                if (busy) return;
                input.Text = prompt;
                if (withProject) useProject.IsChecked = true;
                // A chip therefore sends straight away instead of only filling the composer.
                Send();
            };
            suggestions.Children.Add(chip);
        }
        composer.Children.Add(suggestions);
        var inputRow = new DockPanel { LastChildFill = true };
        sendButton = BetaDialog.CreateButton(UiStrings.AiSend, true, new Thickness(22, 10, 22, 10));
        sendButton.VerticalAlignment = VerticalAlignment.Stretch;
        sendButton.MinWidth = 86;
        sendButton.Click += BtnAction_Click;
        DockPanel.SetDock(sendButton, Dock.Right);
        inputRow.Children.Add(sendButton);
        input = new TextBox
        {
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, MaxHeight = 140,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = BetaDialog.FieldLine,
            ToolTip = UiStrings.AiComposerTooltip
        };
        input.PreviewKeyDown += Input_PreviewKeyDown;
        // Direction follows the script of the first letter typed, not the language of the
        // interface.
        input.TextChanged += (_, _) => input.FlowDirection = IsArabic(input.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        inputRow.Children.Add(input);
        composer.Children.Add(inputRow);
        useProject = new CheckBox { Content = UiStrings.AiUseProject, Margin = new Thickness(0, 6, 0, 0), FontSize = 12,
            ToolTip = UiStrings.AiUseProjectTooltip };
        composer.Children.Add(useProject);
        // Docked to the bottom after the footer, so the composer sits directly above it; the
        // scroll viewer added last fills the remaining middle.
        DockPanel.SetDock(composer, Dock.Bottom);
        root.Children.Add(composer);

        // Transcript
        scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = transcript };
        root.Children.Add(scroll);

        Content = root;
        // Runs after scroll is assigned, so the welcome bubble can already scroll the view.
        ShowWelcome();
        Loaded += (_, _) => input.Focus();
        PreviewKeyDown += (_, k) =>                       // Escape cancels a running answer
        {
            if (k.Key != Key.Escape || !busy) return;
            k.Handled = true;
            Cancel();
        };
        // Closing mid-answer signals the running request and still persists the footer fields and
        // switches.
        Closing += (_, _) =>
        {
            cancel?.Cancel();
            SaveSettings();
        };
    }

    private static TextBlock MutedLabel(string text) => new TextBlock
    {
        Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = BetaDialog.Muted, FontSize = 12,
    };

    /// <summary>
    /// The welcome text is a muted bubble, so it carries no sender tag.
    /// </summary>
    private void ShowWelcome()
    {
        AddBubble(UiStrings.AiWelcome, false, true);
    }

    // Send, or cancel while an answer is running.
    private void BtnAction_Click(object sender, RoutedEventArgs e)
    {
        // The same button is Send when idle and Cancel while busy, matching the caption SetBusy
        // gives it.
        if (busy) Cancel();
        else Send();
    }

    private void BtnNew_Click(object sender, RoutedEventArgs e)
    {
        NewChat();
    }

    // New chat: forget this one and start an empty thread (the saved ones stay in the list). Also drops the
    // provider's context.
    private void NewChat()
    {
        // Ignored while an answer is running, so the running continuation cannot write into a
        // freshly cleared transcript and chat.
        if (busy) return;
        client.Reset();
        chat = AiChat.New();
        transcript.Children.Clear();
        ShowWelcome();
        footnote.Text = UiStrings.AiNewReady;
    }

    // Lists the saved chats (up to 25); picking one reloads it into the transcript.
    private void BtnHistory_Click(object sender, RoutedEventArgs e)
    {
        // Built fresh on each click so the list reflects the latest saved chats, and placed above
        // the button.
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var all = AiChat.List();
        // With no saved chats a disabled placeholder item is shown instead of an empty list.
        if (all.Count == 0) menu.Items.Add(new MenuItem { Header = UiStrings.AiHistoryEmpty, IsEnabled = false });
        foreach (var saved in all.Take(25))
        {
            var arabic = IsArabic(saved.Title);      // a menu isn't the composer – it follows the title's own script
            var item = new MenuItem
            {
                Header = saved.Title + UiStrings.AiHistorySpacer + saved.Updated.ToString(UiStrings.AiHistoryDate) + (string.IsNullOrEmpty(saved.Provider) ? UiStrings.Blank() : UiStrings.AiHistoryJoin + saved.Provider.Split(' ')[0]),
                FontWeight = saved.Id == chat.Id ? FontWeights.SemiBold : FontWeights.Normal,
                FlowDirection = arabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,
            };
            item.Click += (_, _) => LoadChat(saved);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        // Delete is offered only when idle and when the open chat has at least one turn.
        var delete = new MenuItem { Header = UiStrings.AiHistoryDelete, IsEnabled = !busy && chat.Turns.Count > 0 };
        delete.Click += DeleteChat_Click;
        menu.Items.Add(delete);
        var open = new MenuItem { Header = UiStrings.AiHistoryOpenFolder };
        open.Click += (_, _) => AiChat.OpenFolder();
        menu.Items.Add(open);
        menu.IsOpen = true;
    }

    private void DeleteChat_Click(object sender, RoutedEventArgs e)
    {
        // After deleting, NewChat replaces the chat object and the transcript, so the deleted
        // thread is no longer shown or saved again.
        chat.Delete();
        NewChat();
        footnote.Text = UiStrings.AiChatDeleted;
    }

    private void LoadChat(AiChat saved)
    {
        if (busy) return;
        // The transcript is loaded in the format of the provider selected now, not the one stored
        // with the chat, so a chat can be continued elsewhere.
        var p = (providerBox.SelectedItem as AiProvider) ?? AiProvider.All[0];
        client.LoadTranscript(saved.Turns, p.Format);
        chat = saved;
        // Recording the selected provider here keeps the next Send from treating the loaded chat
        // as a provider switch and resetting it.
        lastProvider = p.Name;
        transcript.Children.Clear();
        AddBubble(UiStrings.AiLoaded + saved.Title + UiStrings.AiHistoryJoin + saved.Updated.ToString(UiStrings.AiLoadedDate) + UiStrings.AiBubbleCloser, false, true);
        // Turns whose key equals the user-turn string become right-aligned user bubbles; all
        // others are drawn as replies.
        foreach (var t in saved.Turns) AddBubble(t.Value, t.Key == UiStrings.AiYouTurn, false);
        // The footnote tells whether the chat was saved with the selected provider or will be
        // continued with another one.
        footnote.Text = UiStrings.AiChatLoaded + (saved.Provider is null || saved.Provider == p.Name ? UiStrings.AiChatThisProvider : UiStrings.AiChatAnother + p.Name + UiStrings.AiChatContinueLetter);
    }

    // Greyed chips under the composer; the flag ticks "use the project" before sending.
    private static readonly (string Label, string Prompt, bool Project)[] Suggestions =
    {
        (UiStrings.AiSugMissing, UiStrings.AiPromptMissing, false), (UiStrings.AiSugNaming, UiStrings.AiPromptNaming, false),
        (UiStrings.AiSugSummary, UiStrings.AiPromptSummary, false), (UiStrings.AiSugSheets, UiStrings.AiPromptSheets, true),
        (UiStrings.AiSugLevel, UiStrings.AiPromptLevel, false),
    };

    // Arabic-script check for bubbles and the composer: first real letter in the Arabic block = RTL.
    private static bool IsArabic(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var c in text)
            if (char.IsLetter(c)) return c is >= '\u0600' and <= '\u06FF';
        return false;
    }

    private void LoadModels(Button refreshBtn)
    {
        // Saving first makes settings.Current and its key, address and model match what is on
        // screen.
        SaveSettings();
        var p = settings.Current;
        var c = new AiConnection { Provider = p, Url = settings.UrlFor(p), Key = settings.KeyFor(p.Name), Model = settings.ModelFor(p) };
        // A provider that needs a key is not queried without one; the user is sent to the key box.
        if (p.NeedsKey && string.IsNullOrEmpty(c.Key))
        {
            footnote.Text = UiStrings.AiNeedsKeyPrefix + p.Name + UiStrings.AiNeedsKeyForModels;
            keyBox.Focus();
            return;
        }
        refreshBtn.IsEnabled = false;
        footnote.Text = UiStrings.AiFetch + p.Name + UiStrings.Dots;
        // ContinueWith runs whether the task failed or not, and the continuation is posted to the
        // dispatcher because it changes controls.
        Task.Run(() => AiClient.ListModels(c)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            refreshBtn.IsEnabled = true;
            if (t.IsFaulted)
            {
                footnote.Text = UiStrings.AiErrPrefix + (t.Exception?.GetBaseException().Message ?? UiStrings.AiUnknownError);
                return;
            }
            // If another provider was picked while waiting, its model list has already replaced
            // this one, so the late result is dropped.
            if (!ReferenceEquals(providerBox.SelectedItem, p)) return;
            var prefer = modelBox.Text;                        // so as not to throw away a name someone wrote in by hand
            modelBox.Items.Clear();
            // Built-in models the server also reported come first in the built-in order, then the
            // server's other ids; for built-in [a, b, c] and a result of [c, x, a] the list
            // becomes a, c, x.
            foreach (var m in p.Models.Where(t.Result.Contains)) modelBox.Items.Add(m);
            foreach (var m in t.Result.Where(id => !p.Models.Contains(id))) modelBox.Items.Add(m);
            modelBox.Text = prefer;
            // An empty list from a provider that needs no key usually means its server is not
            // running, so a hint is shown and the built-in list is put back.
            if (t.Result.Count == 0 && !p.NeedsKey)
            {
                footnote.Text = p.Name.StartsWith(UiStrings.AiLocalPrefix)
                    ? UiStrings.AiLocalModelHint + (prefer.Length > 0 ? prefer : p.Models[0])
                    : UiStrings.AiStartServer + p.Name.Split(' ')[0] + UiStrings.AiStartServerCloser;
                foreach (var m in p.Models) modelBox.Items.Add(m);
                return;
            }
            // The count of found models is shown, plus a warning when models were found but the
            // typed model is not among them.
            footnote.Text = t.Result.Count + UiStrings.AiModelsFound + p.Name + (t.Result.Count > 0 && !t.Result.Contains(prefer) ? UiStrings.AiModelNotListed : UiStrings.AiChatThisProvider);
            modelBox.IsDropDownOpen = t.Result.Count > 0;
        })));
    }

    /// <summary>
    /// Runs on every provider change, including the first selection made in the constructor.
    /// </summary>
    private void SelectionChanged()
    {
        // Storing the outgoing provider's fields first means switching back restores what was
        // typed for it.
        if (selectedProvider is not null) SaveFields(selectedProvider);   // remember the key/model you had here for the next click
        var p = (providerBox.SelectedItem as AiProvider) ?? AiProvider.All[0];
        selectedProvider = p;

        // put this provider's own list in the model box
        modelBox.Items.Clear();
        foreach (var m in p.Models) modelBox.Items.Add(m);
        // The model text comes from the settings, so it can be a name that is not in the list.
        modelBox.Text = settings.ModelFor(p);

        keyBox.Password = settings.KeyFor(p.Name);
        keyBox.IsEnabled = true;
        keyBox.ToolTip = p.NeedsKey ? UiStrings.AiKeyFor + p.Name + UiStrings.AiPerProviderKey : UiStrings.AiOptionalKey;
        // The "get a key" link works only for providers that have a key page address.
        keyLink.IsEnabled = p.KeyUrl is not null;

        // The address label and box are shown only for providers with a custom address.
        urlLabel.Visibility = urlBox.Visibility = p.CustomUrl ? Visibility.Visible : Visibility.Collapsed;

        if (footnote is not null)
            footnote.Text = p.Name + (p.NeedsKey ? UiStrings.Blank() : UiStrings.AiKeyOptional) + UiStrings.AiSelectClicks;
    }

    private void OpenKeyPage(object? sender, RoutedEventArgs e)
    {
        var p = (providerBox.SelectedItem as AiProvider);
        if (p?.KeyUrl is null) return;
        // The shell opens the address with the system's default handler; any exception from that
        // launch is ignored.
        try { Process.Start(new ProcessStartInfo(p.KeyUrl) { UseShellExecute = true }); } catch { }
    }

    // Keeps a provider's key/model/address in the settings, so switching back restores them.
    private void SaveFields(AiProvider p)
    {
        // The indexer adds a new entry or overwrites the provider's old one, so each provider
        // keeps one key and one model.
        settings.Keys[p.Name] = keyBox.Password.Trim();
        settings.Models[p.Name] = (modelBox.Text ?? "").Trim();
        // There is one shared custom address, and it is written only while a custom-address
        // provider is the one being saved.
        if (p.CustomUrl) settings.CustomUrl = urlBox.Text.Trim();
    }

    private void SaveSettings()
    {
        // With nothing selected the first provider is used, so the settings always name a
        // provider.
        var p = (providerBox.SelectedItem as AiProvider) ?? AiProvider.All[0];
        SaveFields(p);
        settings.Provider = p.Name;
        settings.AllowChanges = allowBox.IsChecked == true;
        settings.AskBeforeChanges = askBox.IsChecked == true;
        settings.Stream = streamBox.IsChecked == true;
        settings.Save();
    }

    private void Cancel()
    {
        // Only signals the token; the running send's continuation sees the request and writes the
        // cancelled state and the footnote.
        if (!busy || cancel is null) return;
        cancel.Cancel();
        footnote.Text = UiStrings.AiCancelling;
    }

    private void Send()
    {
        if (busy) return;
        var text = input.Text.Trim();
        // An empty or whitespace-only composer sends nothing and leaves everything as it is.
        if (text.Length == 0) return;

        SaveSettings();
        var p = settings.Current;
        var conn = new AiConnection
        {
            Provider = p,
            Url = settings.UrlFor(p),
            Key = settings.KeyFor(p.Name),
            Model = settings.ModelFor(p),
            AllowChanges = settings.AllowChanges,
            Stream = settings.Stream
        };
        // The checks run in order key, address, model; the first one that fails puts focus on that
        // field and stops the send.
        if (p.NeedsKey && string.IsNullOrEmpty(conn.Key))
        {
            footnote.Text = UiStrings.AiNeedsKeyPrefix + p.Name + UiStrings.AiNeedsKeyProvider;
            keyBox.Focus();
            return;
        }
        if (p.CustomUrl && string.IsNullOrEmpty(conn.Url))
        {
            footnote.Text = UiStrings.AiNeedAddress;
            urlBox.Focus();
            return;
        }
        if (string.IsNullOrEmpty(conn.Model))
        {
            footnote.Text = UiStrings.AiNeedModel;
            modelBox.Focus();
            return;
        }
        // Switching providers mid-conversation starts it over for the new one.
        if (lastProvider is not null && lastProvider != p.Name)
        {
            // The old provider's context is dropped and a muted note marks the switch in the
            // transcript.
            client.Reset();
            AddBubble(UiStrings.AiSwitchedPrefix + p.Name + UiStrings.AiBubbleCloser, false, true);
        }
        lastProvider = p.Name;

        // Project changes are allowed per send only; the box is cleared again right away.
        AiTools.AskBeforeChanges = settings.AskBeforeChanges;
        bool edits = useProject.IsChecked == true;
        useProject.IsChecked = false;
        // The user's bubble gets a suffix when the project box was ticked, but the chat history
        // later stores the plain text.
        AddBubble(edits ? text + UiStrings.AiEditsRequest : text, true);
        input.Clear();
        SetBusy(true, p.Name + UiStrings.AiHintThinking);

        // A new source is made for every send, and the local cts is the one captured by the
        // callbacks below.
        var cts = cancel = new CancellationTokenSource();
        TextBox? liveReply = null;                        // the bubble the streamed reply goes into
        var replyIndex = -1;                              // its place in the transcript, for the tool line above it
        var streamBuffer = new StringBuilder();            // the reply text arriving piece by piece, for stop/errors
        bool pendingLive = false;                          // some work has happened since the last piece, so the next one starts a paragraph

        // Status lines go to the footer; a "thinking" one means the next piece of reply starts a new paragraph.
        Action<string> stepText = s => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Status lines posted after a cancel are dropped so they cannot overwrite the
            // cancelling message.
            if (cts.IsCancellationRequested) return;
            footnote.Text = s;
            if (s.StartsWith(UiStrings.AiThinkingPrefix)) pendingLive = true;
        }));

        Action<string> tokenText = s => Dispatcher.BeginInvoke(new Action(() =>
        {
            // The reply bubble is created only when the first piece arrives, so a non-streamed
            // answer gets its bubble in the continuation instead.
            if (liveReply is null)
            {
                liveReply = AddBubble(UiStrings.Blank(), false);
                // The bubble was just appended, so its index is the last one; the tool line is
                // later inserted at this index, above it.
                replyIndex = transcript.Children.Count - 1;
            }
            // Example: buffer "Checking.", then a thinking status, then "Done" gives "Checking."
            // plus the paragraph break plus "Done"; a first piece never gets a break.
            if (pendingLive && streamBuffer.Length > 0) streamBuffer.Append(UiStrings.AiParagraphBreak);       // a paragraph of its own, not glued to the last line
            pendingLive = false;
            streamBuffer.Append(s);
            liveReply.Text = streamBuffer.ToString();
            liveReply.FlowDirection = IsArabic(liveReply.Text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
            scroll.ScrollToEnd();
        }));

        // Streamed pieces, status lines and this continuation are all posted to the same
        // dispatcher, so pieces sent before the task ended are queued ahead of the final update.
        Task.Run(() => client.Ask(conn, text, stepText, tokenText, cts.Token, edits)).ContinueWith(t => Dispatcher.BeginInvoke(new Action(() =>
        {
            // A cancel wins even if the task finished; the partial text gets a cancelled marker
            // and nothing is added to the saved chat.
            if (cts.IsCancellationRequested)
            {
                if (liveReply is not null) liveReply.Text = streamBuffer?.ToString() + UiStrings.AiCancelledMarker;
                else AddBubble(UiStrings.AiCancelled, false, true);
                SetBusy(false, UiStrings.AiCancelledReady);
                return;
            }
            if (t.IsFaulted)
            {
                var msg = t.Exception?.GetBaseException().Message ?? UiStrings.AiNoMessage;
                // Errors that look like connection failures get a help bubble with a model to try;
                // others are shown as a plain error bubble.
                if (IsNetworkError(msg)) AddNetworkHelp(p, conn.Model, msg);
                else AddBubble(UiStrings.AiErrPrefix + msg, false, false, true);
                SetBusy(false, UiStrings.AiFootnoteNone + (conn.Stream ? UiStrings.AiNoAnswer : UiStrings.Blank()));
                return;
            }
            var ans = t.Result;
            // Text that has been streamed takes precedence over the text in the final answer
            // object.
            var reply = streamBuffer.Length > 0 ? streamBuffer.ToString() : ans.Text;
            if (string.IsNullOrWhiteSpace(reply)) reply = UiStrings.AiDidNotGet;
            if (liveReply is not null)
            {
                liveReply.Text = reply;
                // Inserting at the recorded index pushes the reply bubble down by one, so the tool
                // line appears just above it.
                if (ans.ToolsUsed.Count > 0) transcript.Children.Insert(replyIndex, BuildToolbar(ans.ToolsUsed));
            }
            else
            {
                if (ans.ToolsUsed.Count > 0) transcript.Children.Add(BuildToolbar(ans.ToolsUsed));
                AddBubble(reply, false);
            }

            scroll.ScrollToEnd();
            // The chat is saved only after a successful answer, with the question stored without
            // the project suffix.
            chat.Provider = p.Name;
            chat.Turns.Add(new(UiStrings.AiYouTurn, text));
            chat.Turns.Add(new(UiStrings.AiAssistantTurn, reply));
            chat.Save();
            SetBusy(false, UiStrings.AiFootnoteReady);
        })));
    }

    private void SetBusy(bool value, string footMessage)
    {
        busy = value;
        sendButton.Content = value ? UiStrings.AiCancel : UiStrings.AiSend;
        sendButton.ToolTip = value ? UiStrings.AiCancelTooltip : null;
        // Chips overwrite the composer and send, so they are turned off along with everything else
        // during an answer.
        suggestions.IsEnabled = !value;          // chips overwrite the composer – not mid-conversation
        footnote.Text = footMessage;
    }

    private static TextBlock BuildToolbar(List<string> tools)
    {
        // Repeated tool names are merged with their count, in order of first use; for ["read",
        // "list", "read"] the entries are "read" plus the count text and 2, then "list".
        var grouped = tools.GroupBy(t => t).Select(g => g.Count() > 1 ? g.Key + UiStrings.AiToolCount + g.Count() : g.Key);
        return new TextBlock
        {
            Text = UiStrings.AiTools + string.Join(UiStrings.AiToolsSeparator, grouped),
            Foreground = muted, FontSize = 11.5, Margin = new Thickness(4, 4, 4, 2), TextWrapping = TextWrapping.Wrap
        };
    }

    /// <summary>
    /// Used by BuildToolbar; inside AddBubble the bool parameter named muted hides this field.
    /// </summary>
    private static readonly Brush muted = BetaDialog.CreateBrush(UiStrings.AiToolsColor);

    // A probable network error, as opposed to something the provider said back.
    private static bool IsNetworkError(string? msg)
    {
        // Both tests must pass: one of the two hint words, ignoring case, and a match of the
        // network pattern.
        if (string.IsNullOrEmpty(msg)) return false;
        return (msg.IndexOf(UiStrings.AiNetHint1, StringComparison.OrdinalIgnoreCase) >= 0
            || msg.IndexOf(UiStrings.AiNetHint2, StringComparison.OrdinalIgnoreCase) >= 0)
            && Regex.IsMatch(msg, UiStrings.AiNetPattern);
    }

    // Another model of this provider to try: one matching the filter word first, otherwise any other one.
    private static string? SuggestModel(AiProvider p, string current) =>
        p.Models.FirstOrDefault(m => m.IndexOf(UiStrings.AiModelFilter, StringComparison.OrdinalIgnoreCase) >= 0 && !string.Equals(m, current, StringComparison.OrdinalIgnoreCase))
        ?? p.Models.FirstOrDefault(m => !string.Equals(m, current, StringComparison.OrdinalIgnoreCase));

    private void AddNetworkHelp(AiProvider p, string model, string msg)
    {
        var suggested = SuggestModel(p, model);
        // The provider name is shown without its suffix, and the text ends either with a hint to
        // try another model or with a hint to check the server.
        var tb = AddBubble(UiStrings.AiReplyMissing + model + UiStrings.AiReplyMissingProvider + p.Name.Replace(UiStrings.AiProviderSuffix, UiStrings.Blank()) + UiStrings.AiReplyCheck
            + (suggested != null ? UiStrings.AiTryOtherModel : UiStrings.AiCheckServer), false, false, true);
        // The full error goes in the tooltip, cut to 1500 characters plus dots so very long
        // messages stay readable.
        tb.ToolTip = msg.Length > 1500 ? msg.Substring(0, 1500) + UiStrings.Dots : msg;
        // The bubble's text box sits in the StackPanel AddBubble built, so the switch button can
        // be appended inside the same bubble.
        if (suggested is null || tb.Parent is not StackPanel panel) return;
        var link = new Button
        {
            Content = UiStrings.AiSwitch + suggested,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(2, 6, 0, 0), Padding = new Thickness(12, 3, 12, 3),
            Background = BetaDialog.Action, Foreground = Brushes.White,
            BorderThickness = new Thickness(0), Cursor = Cursors.Hand,
        };
        link.Click += delegate
        {
            // The button only acts while the same provider is still selected, so it never writes a
            // model name into another provider's settings.
            if (!ReferenceEquals(providerBox.SelectedItem, p)) return;   // they've moved on since
            modelBox.Text = suggested;
            // Saving immediately makes the next send use the suggested model; the button then
            // disables itself so it works only once.
            SaveSettings();
            link.IsEnabled = false;
            link.Content = UiStrings.AiSwitched + suggested;
            footnote.Text = UiStrings.AiSwitchedModel + suggested + UiStrings.AiSwitchedModelCloser;
            input.Focus();
        };
        panel.Children.Add(link);
    }

    // Adds a bubble to the transcript and returns its text box.
    private TextBox AddBubble(string text, bool fromUser, bool muted = false, bool error = false)
    {
        var tb = new TextBox
        {
            Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = error ? BetaDialog.Error : muted ? BetaDialog.Muted : Brushes.Black,
            FlowDirection = IsArabic(text) ? FlowDirection.RightToLeft : FlowDirection.LeftToRight,   // which script – not the UI language
            FontSize = muted ? 12.5 : 13
        };
        var tag = new TextBlock
        {
            Text = fromUser ? UiStrings.AiYou : muted ? UiStrings.Blank() : UiStrings.AiIcon + (lastProvider ?? UiStrings.AiAssistant),
            FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = fromUser ? BetaDialog.Action : aiIcon, Margin = new Thickness(2, 0, 0, 2),
        };

        var stack = new StackPanel();
        if (!muted) stack.Children.Add(tag);
        stack.Children.Add(tb);

        var border = new Border
        {
            Background = fromUser ? youBrush : aiBrush, CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 6, 10, 8),
            Margin = new Thickness(fromUser ? 60 : 0, 6, fromUser ? 0 : 60, 2), HorizontalAlignment = fromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = stack,
        };
        transcript.Children.Add(border);
        scroll?.ScrollToEnd();
        // The text box is returned so callers can update it later, as with streamed text or the
        // network help button.
        return tb;
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Plain Enter sends; Shift+Enter is left alone, so AcceptsReturn inserts a new line.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            Send();
        }
    }
}
