/*
 * Carries JSON requests between a chat page hosted in WebView2 and AutoCAD, and sends back one
 * reply per request id plus unsolicited topic messages. OnWebMessage rejects untrusted senders and
 * parses { id, type, args }. TryHandleSync then answers UI-thread requests, and any other type is
 * queued for HandleOnAcadThread together with the document that was active when the request
 * arrived. The runAutocadCode path runs the safety check and then the closed-drawing check. After
 * those, reads are queued at once, while writes are first only compiled and answered with
 * needs_confirmation, and run through a queued AutoCAD command once they are confirmed. Every
 * answer goes out through Reply or Post, which move to the UI thread and recheck the page's origin
 * before posting.
 */
using System;
using System.Linq;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Microsoft.Web.WebView2.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelleLix.AutoCADPlugin.Drawing;
using SelleLix.AutoCADPlugin.Roslyn;
using SelleLix.PluginCore;
using SelleLix.PluginCore.Security;
using SelleLix.PluginCore.Auth;
using SelleLix.AutoCADPlugin.Views;

namespace SelleLix.AutoCADPlugin.Bridge
{
    /// <summary>
    /// Message bridge between the chat page hosted in WebView2 and AutoCAD.
    /// Requests arrive as { id, type, args } and are answered with Reply(id, ...);
    /// Post(topic, payload) pushes unsolicited messages to the page.
    ///
    /// Drawing reads run on the AutoCAD thread (AcadActionQueue); the UI
    /// thread answers status, sign-in and notification requests directly.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public class WebViewBridge
    {
        /// <summary>
        /// WebView2 core used for both directions. The event subscription and every post go through
        /// it, and it is touched only on the UI thread.
        /// </summary>
        private readonly CoreWebView2 _core;
        /// <summary>
        /// Dispatcher of the thread that built the bridge. Reply and Post use it to decide whether
        /// they must re-queue themselves before using _core.
        /// </summary>
        private readonly Dispatcher _dispatcher; // UI thread

        /// <summary>
        /// Read on every inbound message and every outbound post, so a replacement takes effect
        /// from the next message on.
        /// </summary>
        public TrustedOrigins TrustedOrigins { get; set; }

        public WebViewBridge(CoreWebView2 core, TrustedOrigins trustedOrigins)
        {
            _core = core;
            // CurrentDispatcher belongs to the calling thread, so the bridge must be constructed
            // on the UI thread for the later marshalling to land there.
            _dispatcher = Dispatcher.CurrentDispatcher;
            TrustedOrigins = trustedOrigins;

            // Dereferences trustedOrigins, so a null argument throws here and the bridge is never
            // wired to the page.
            PluginLog.Info("Bridge", "trusted origins: " + string.Join(", ", trustedOrigins.Origins));

            // Subscribes last, after every field is set, so the handler never sees a half-built
            // bridge.
            _core.WebMessageReceived += OnWebMessage;
        }

        /// <summary>
        /// Checks the page currently loaded before anything is sent to it: the
        /// page may have navigated away while a request was still pending.
        /// Only called from the UI thread, since CoreWebView2.Source cannot be
        /// read off it.
        /// </summary>
        private bool CurrentPageTrusted(string what)
        {
            // Starts null so the catch path can return before any origin check runs.
            string source = null;
            try { source = _core.Source; }
            catch (Exception ex)
            {
                // An unreadable Source counts as untrusted and the message is dropped, not posted
                // blind.
                PluginLog.Debug("Bridge", what + " dropped: page source unreadable (" + ex.GetType().Name + ")");
                return false;
            }
            // Otherwise the rejection is logged under the given label ("reply" or "push") with the
            // offending source.
            if (TrustedOrigins.IsTrusted(source)) return true;
            TrustedOrigins.LogRejected("Bridge", what, source);
            return false;
        }

        // Reply payload helpers — shape {ok, data} / {ok, error}. Failures are
        // logged with the exception; the page only gets a friendly message and
        // the session reference id.
        internal static object Ok(object data) => new { ok = true, data = data };
        /// <summary>
        /// Plain refusal without a code or reference. It is used for input errors the user can act
        /// on directly.
        /// </summary>
        internal static object Err(string message) => new { ok = false, error = message };

        /// <summary>
        /// Logs the full exception with the code and session id. The page gets only the friendly
        /// message with the reference appended plus the code, e.g. "Sign-in didn't complete. Please
        /// try again. (Reference: &lt;SessionId&gt;)".
        /// </summary>
        private static object Failure(string code, string message, string context, Exception ex)
        {
            PluginLog.Error("Bridge", $"{context} failed (code={code} reference={PluginState.SessionId})", ex);
            return new { ok = false,
                         error = message + " (Reference: " + PluginState.SessionId + ")", code = code };
        }

        /// <summary>
        /// Cuts to the first n characters, e.g. Truncate("abcdefghij", 8) gives "abcdefgh". A null
        /// string would throw, which is why callers pass raw (never null) or an already checked id.
        /// </summary>
        private static string Truncate(string s, int n) => s.Length > n ? s.Substring(0, n) : s;

        // ----------------------------------------------------------------
        // INBOUND — page → plugin: { id, type, args }
        // ----------------------------------------------------------------
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            BridgeMessage msg;
            // Initialised to empty so the catch-all log below can truncate it even when the
            // failure happens before the message text is read.
            string raw = "";
            try
            {
                var src = e.Source;
                // The sender's origin is checked before parsing, so a page outside the trusted set
                // never gets its payload deserialized or answered.
                if (!TrustedOrigins.IsTrusted(src))
                {
                    TrustedOrigins.LogRejected("Bridge", "web message", src);
                    return;
                }

                // WebMessageAsJson holds the posted value as JSON text. A JSON null deserializes
                // to a null msg and is caught by the check below, while a parse exception lands in
                // the outer catch.
                raw = e.WebMessageAsJson;
                msg = JsonConvert.DeserializeObject<BridgeMessage>(raw);
                // Id and Type are required because every reply is matched by id. Args may be
                // absent, which is why all handlers read it through Args?[...].
                if (msg == null || string.IsNullOrEmpty(msg.Id) || string.IsNullOrEmpty(msg.Type))
                {
                    PluginLog.Warn("Bridge", "malformed message: " + Truncate(raw, 200));
                    return;
                }
                PluginLog.Debug("Bridge", $"<- {msg.Type} (id={Truncate(msg.Id, 8)})");
                // True means the request was answered, or its answer was scheduled, on this path.
                // False means the type is left for the AutoCAD thread.
                if (TryHandleSync(msg)) return; // UI-thread replies

                // drawing reads: hop to the AutoCAD thread of the active drawing
                var requested = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // The active document is captured now, on the UI thread. HandleOnAcadThread
                // compares it with the active document when the queued action runs, so a drawing
                // switch in between yields a refusal instead of a read from the wrong drawing.
                AcadActionQueue.Enqueue(() => HandleOnAcadThread(msg, requested), requested);
            }
            catch (Exception ex) { PluginLog.Error("Bridge", "OnWebMessage failed on " + Truncate(raw, 200), ex); }
        }

        /// <summary>
        /// UI-thread commands: reply without queueing — status, sign-in,
        /// notifications, drawing activation, and the entry point of the
        /// code-run path.
        /// </summary>
        private bool TryHandleSync(BridgeMessage msg)
        {
            // Types not listed here fall out of the switch with false and are queued in
            // OnWebMessage. An unknown type therefore gets its "unknown message type" error from
            // HandleOnAcadThread.
            switch (msg.Type)
            {
                case "ping":
                    // "O" gives the round-trip ISO 8601 form of the UTC time, so the page can
                    // parse it without knowing the user's locale.
                    Reply(msg.Id, Ok(new { pong = true, time = DateTime.UtcNow.ToString("O") }));
                    return true;

                case "info":
                {
                    string loc = "";
                    // A failure to read the assembly location leaves loc empty, so the info reply
                    // is still sent.
                    try { loc = typeof(WebViewBridge).Assembly.Location; } catch { }
                    Reply(msg.Id, Ok(new
                    {
                        info = new
                        {
                            host = "autocad",
                            version = BuildInfo.PluginVersion,
                            commit = BuildInfo.Commit,
                            sha = BuildInfo.Commit,
                            // AutoCAD version label, e.g. "2026"
                            acadVersion = PluginState.HostAcadVersion,
                            // Which plugin build is running (auto-update diagnostics)
                            loadedPath = loc,
                            // Opaque per-session id, for the user-facing
                            // reference on errors that drop detail
                            sessionId = PluginState.SessionId,
                            // plugin updater: the running release and whether
                            // this is a managed install the app can update
                            pluginVersion = Updater.AutoUpdater.GetLocalVersion(),
                            isManagedInstall = Updater.AutoUpdater.IsManagedInstall,
                            pinnedRelease = Updater.AutoUpdater.IsManagedInstall ? "pinned" : ""
                        }
                    }));
                    return true;
                }

                case "whoami":
                {
                    // Counts as signed in only when stored credentials exist and carry a non-empty
                    // ApiKey. This reply names the account but never includes the key.
                    var creds = AcadEnvironment.LoadCredentials();
                    if (creds == null || string.IsNullOrEmpty(creds.ApiKey))
                        Reply(msg.Id, Ok(new { signedIn = false }));
                    else
                        Reply(msg.Id, Ok(new
                        {
                            signedIn = true,
                            email = creds.Email,
                            tenantId = creds.TenantId,
                            tenantName = creds.TenantName,
                            baseUrl = creds.BaseUrl
                        }));
                    return true;
                }

                case "getAuthInfo":
                {
                    // Uses the same signed-in test as whoami, but answers with the base URL and
                    // the API key itself rather than the account and tenant names.
                    var creds = AcadEnvironment.LoadCredentials();
                    if (creds == null || string.IsNullOrEmpty(creds.ApiKey))
                        Reply(msg.Id, Ok(new { signedIn = false }));
                    else
                        Reply(msg.Id, Ok(new { signedIn = true, baseUrl = creds.BaseUrl, apiKey = creds.ApiKey }));
                    return true;
                }

                case "signOut":
                    // Clears the stored credentials and always answers signedIn = false, with no
                    // check of whether any were stored.
                    AcadEnvironment.ClearCredentials();
                    Reply(msg.Id, Ok(new { signedIn = false }));
                    return true;

                case "openExternal":
                {
                    // A missing url becomes an empty string, which then fails the scheme test
                    // below.
                    var url = msg.Args?["url"]?.ToString() ?? "";
                    if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) &&
                        !url.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                    {
                        Reply(msg.Id, Err("openExternal: only http(s) URLs are allowed"));
                        return true;
                    }
                    try
                    {
                        // UseShellExecute = true hands the URL to the shell's default handler.
                        // Without it Process.Start would try to run the URL as an executable.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
                            { UseShellExecute = true });
                        // log the host only — the URL carries sign-in tokens
                        string host = ""; try { host = new Uri(url).Host; } catch { }
                        // Only the host is logged. Uri parsing failures leave it empty instead of
                        // failing the reply.
                        PluginLog.Info("Bridge", "openExternal host=" + host);
                        Reply(msg.Id, Ok(new { opened = true }));
                    }
                    catch (Exception ex) { Reply(msg.Id, Failure("OPEN_BROWSER_FAILED", "Couldn't open your web browser.", "openExternal", ex)); }
                    return true;
                }

                case "endAgentTurn":
                {
                    // Close the turn's undo group so the next prompt's writes
                    // open a fresh group (Undo steps back one prompt).
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    // Computed before Close so the reply reports whether a group was actually
                    // open. With no drawing open the reply is closed = false and nothing is
                    // called.
                    bool closed = doc != null && AgentUndoGroup.IsOpen(doc);
                    // Close is called for any open drawing, even when IsOpen was false.
                    if (doc != null) AgentUndoGroup.Close(doc, "turn end");
                    Reply(msg.Id, Ok(new { closed = closed }));
                    return true;
                }

                case "plotLayout":
                {
                    // The plot is staged in a queue that the plot command
                    // drains once AutoCAD runs it.
                    string layoutArg = msg.Args?["layout"]?.ToString() ?? "";
                    // The active drawing is taken now, and the queued plot uses this same document
                    // even if another drawing comes to the front before the command runs.
                    var pdoc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    if (pdoc == null)
                    {
                        Reply(msg.Id, Err("No drawing is open in AutoCAD"));
                        return true;
                    }
                    // The callback is stored, not run. Its reply is sent only when the plot
                    // command executes it, so for this request the reply comes later than the
                    // return true below.
                    Drawing.LayoutPlotCommand.Enqueue(() =>
                    {
                        var r = Drawing.LayoutPlotter.Plot(pdoc, layoutArg);
                        Reply(msg.Id, r.Ok
                            ? Ok(new { layout = r.LayoutName, fileName = r.FileName, base64 = r.Base64,
                                       bytes = r.Bytes, device = r.Device })
                            : Err(r.Error));
                    });
                    // The trailing space acts as Enter, so AutoCAD runs the command. If AutoCAD
                    // refuses the string, the page gets a PLOT_START_FAILED failure instead of the
                    // staged reply.
                    try { pdoc.SendStringToExecute("SELLELIXPLOTLAYOUT ", false, false, false); }
                    catch (Exception pex) { Reply(msg.Id, Failure("PLOT_START_FAILED", "Couldn't start the plot. If AutoCAD is busy with another command, press Esc and try again.", "queue the plot command", pex)); }
                    return true;
                }

                case "getUiState":
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    string fp = "";
                    // A failure while fingerprinting leaves fp empty, so the page still gets the
                    // palette state and name.
                    try { if (doc != null) fp = Drawing.DrawingReader.Fingerprint(doc.Database); }
                    catch { }
                    // With no drawing open, name is empty and fingerprint is empty.
                    Reply(msg.Id, Ok(new
                    {
                        open = PaletteHost.IsShowing,  // checkbox state for the palette
                        name = doc?.Name ?? "",
                        fingerprint = fp,              // drawing-swap detector
                        drawing = DrawingTarget.FileNameOf(doc?.Name)
                    }));
                    return true;
                }

                case "activateDrawing":
                {
                    // Bring a pinned drawing to the front. UI thread: the
                    // document collection must not be touched from elsewhere.
                    var target = DrawingTarget.Resolve(
                        msg.Args?["path"]?.ToString(), msg.Args?["fingerprint"]?.ToString());
                    // Resolve found no pin from the given arguments, which the reply reports as a
                    // missing path.
                    if (!target.Pinned)
                    {
                        Reply(msg.Id, Err("activateDrawing: no path given"));
                        return true;
                    }
                    var doc = target.Doc;
                    // A pinned drawing that is no longer open is an ordinary answer (closed =
                    // true), not an error, so the page can tell the user.
                    if (doc == null)
                    {
                        Reply(msg.Id, Ok(new { activated = false, closed = true }));
                        return true;
                    }
                    try
                    {
                        // The active document is assigned only when the drawing is not already in
                        // front, so an extra activation is avoided.
                        if (!DrawingTarget.IsActive(doc))
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument = doc;
                        Reply(msg.Id, Ok(new { activated = true, closed = false }));
                    }
                    catch (Exception ex)
                    {
                        Reply(msg.Id, Failure("ACTIVATE_FAILED", "Couldn't bring the drawing to the front. If AutoCAD is busy with a command, press Esc and try again.", "activateDrawing", ex));
                    }
                    return true;
                }

                case "showNotification":
                {
                    string kind = msg.Args?["kind"]?.ToString() ?? "";
                    // Unknown kinds are refused before anything is shown, so only kinds
                    // ReviewNotification recognises reach ShowOrReplace.
                    if (!ReviewNotification.IsKnownKind(kind))
                    {
                        Reply(msg.Id, Err("showNotification: unknown kind '" + kind + "'"));
                        return true;
                    }
                    // The button label defaults to "Open". The click callback receives the kind,
                    // shows the palette, and then posts notificationClicked so the page learns
                    // which notification was used.
                    bool shown = ReviewNotification.ShowOrReplace(kind,
                        msg.Args?["title"]?.ToString() ?? "",
                        msg.Args?["description"]?.ToString() ?? "",
                        msg.Args?["button"]?.ToString() ?? "Open",
                        k => {
                            // make the panel visible, then route the click
                            // back to the page
                            try { PaletteHost.Show(); }
                            catch (Exception ex) { PluginLog.Error("Bridge", "show palette on notification click failed", ex); }
                            // Post marshals to the UI thread itself, so the click callback needs
                            // no dispatcher handling.
                            Post("notificationClicked", new { kind = k });
                        });
                    PluginLog.Info("Bridge", $"showNotification kind={kind} shown={shown}");
                    Reply(msg.Id, Ok(new { shown }));
                    return true;
                }

                case "hideNotification":
                    // The reply carries HideCurrent's result as hidden.
                    Reply(msg.Id, Ok(new { hidden = ReviewNotification.HideCurrent() }));
                    return true;

                case "signIn":
                    // The task is not awaited. HandleSignInAsync catches its own exceptions and
                    // sends the reply when the browser flow ends.
                    _ = HandleSignInAsync(msg.Id);
                    return true;

                case "runAutocadCode":
                    // Always counts as handled here, even though the run itself is later queued to
                    // the AutoCAD thread or to the write command.
                    HandleRunAutocadCode(msg);
                    return true;
            }
            return false;
        }

        private async System.Threading.Tasks.Task HandleSignInAsync(string msgId)
        {
            try
            {
                var existing = AcadEnvironment.LoadCredentials();
                // The stored base URL wins, and AcadEnvironment.BaseUrl is used only when no
                // credentials exist or they carry no base URL.
                var baseUrl = existing?.BaseUrl ?? AcadEnvironment.BaseUrl;
                // ConfigureAwait(false) lets the rest continue on a pool thread. That works
                // because Reply re-queues itself onto the UI thread.
                var result = await BrowserLoginFlow.SignInAsync(baseUrl, "AutoCAD", "/auth/revit", "autocad").ConfigureAwait(false);
                // A result marked successful but lacking a key is still answered as a failure, and
                // nothing is saved.
                if (!result.Success || string.IsNullOrEmpty(result.ApiKey))
                {
                    Reply(msgId, Err(result.Error ?? "sign-in failed"));
                    return;
                }
                // Credentials are saved before the reply, so a whoami sent right after a
                // successful signIn already sees them.
                AuthStore.Save(new AuthCredentials
                {
                    Email = result.Email,
                    ApiKey = result.ApiKey,
                    BaseUrl = baseUrl,
                    TenantId = result.TenantId,
                    TenantName = result.TenantName
                });
                Reply(msgId, Ok(new
                {
                    signedIn = true,
                    email = result.Email,
                    tenantId = result.TenantId,
                    tenantName = result.TenantName,
                    baseUrl
                }));
            }
            catch (Exception ex) { Reply(msgId, Failure("SIGN_IN_FAILED", "Sign-in didn't complete. Please try again.", "signIn", ex)); }
        }

        // args.confirmed — the user clicked Apply on the approval card.
        // The check order below is the security core.
        private void HandleRunAutocadCode(BridgeMessage msg)
        {
            // A missing code argument becomes an empty string and is answered as "Empty script."
            // once the capture arguments have been read.
            var code = msg.Args?["code"]?.ToString() ?? "";

            // the drawing the request is aimed at, so that code aimed at a
            // closed drawing runs nothing
            var target = DrawingTarget.Resolve(
                msg.Args?["targetPath"]?.ToString(), msg.Args?["targetFingerprint"]?.ToString());

            // Only a JSON boolean true confirms. A string "true" or the number 1 leaves the
            // request unconfirmed, so a write then only gets the compile check.
            bool isConfirmed = msg.Args?["confirmed"] is JValue jv && jv.Type == JTokenType.Boolean && (bool)jv.Value;

            // capture_view: attach an image of the view after the run.
            // Absent: false.
            bool captureView = msg.Args?["capture_view"] is JValue cv && cv.Type == JTokenType.Boolean && (bool)cv.Value;

            // Optional framing: a named target, a region rectangle, or a set of
            // element handles. An unusable argument becomes an attached error
            // note, never a silent fallback to the model view.
            string captureArgError = null;
            // Collects the framing arguments. Each one that is present turns captureView on, even
            // when it is malformed. A later argument's error overwrites an earlier one, and a
            // valid later argument does not clear it.
            var request = new ViewCapture.CaptureRequest();
            // A JSON null counts as absent. Any other token, including an object, is read as text.
            if (msg.Args?["capture_target"] is JToken ct && ct.Type != JTokenType.Null)
            {
                captureView = true;
                // For a JSON string, ToString gives the bare text, so "  Layout1 " becomes
                // "Layout1" after the trim.
                var name = ct.ToString().Trim();
                if (name.Length == 0) captureArgError = "capture_target was empty";
                else { request.Target = name; captureView = true; }
            }
            // reg is null when the value is present but not an array. The check below still sees
            // it as present and reports the shape error.
            var reg = msg.Args?["capture_region"] as JArray;
            if (msg.Args?["capture_region"] != null && msg.Args["capture_region"].Type != JTokenType.Null)
            {
                captureView = true;
                // Exactly four entries are required, e.g. [0, 0, 100] or a bare number yields the
                // shape error.
                if (reg == null || reg.Count != 4) captureArgError = "capture_region must be [x0, y0, x1, y1] in drawing coordinates";
                else
                {
                    // Each corner is parsed with the invariant culture, so 12.5 and "12.5" both
                    // parse while "abc" or a nested array does not. One bad value is enough to
                    // reject the whole region.
                    var corners = new double[4];
                    for (int i = 0; i < 4; i++)
                        if (!double.TryParse((reg[i] as JValue)?.ToString(System.Globalization.CultureInfo.InvariantCulture),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out corners[i]))
                            captureArgError = "capture_region values must be numbers";
                    // Also skipped when an earlier capture_target error is pending, so a bad
                    // target keeps a valid region from being used.
                    if (captureArgError == null) { request.Region = corners; captureView = true; }
                }
            }
            // handles is null when capture_elements is present but not an array.
            var handles = msg.Args?["capture_elements"] as JArray;
            if (msg.Args?["capture_elements"] != null && msg.Args["capture_elements"].Type != JTokenType.Null)
            {
                captureView = true;
                if (handles == null) { captureArgError = "capture_elements must be an array of handles"; }
                else
                {
                    // Entries are stringified, and empty ones are dropped, e.g. ["2A", "", "3F"]
                    // gives ["2A", "3F"]. If nothing is left, that counts as an empty list.
                    var hs = handles.Select(t => t?.ToString() ?? "").Where(s => s.Length > 0).ToArray();
                    if (hs.Length == 0) captureArgError = "capture_elements was empty";
                    else { request.Elements = hs; captureView = true; }
                }
            }
            // The request object is passed on only when there is no argument error and at least
            // one of target, region or elements is set. An argument error travels separately and
            // later replaces the capture.
            var requestObj = captureArgError != null ? null
                : (request.Target == null && request.Region == null && request.Elements == null) ? null
                : request;

            // Answered through Ok with is_error, like the other script outcomes, so the page sees
            // a tool result rather than a bridge failure.
            if (string.IsNullOrWhiteSpace(code))
            {
                Reply(msg.Id, Ok(new { content = "Empty script.", is_error = true }));
                return;
            }

            // Check order is the security core
            var safety = AcadRoslynEngine.CheckSafety(code, out var engineFailure);
            // Set when the engine could not run the check at all. Its output is relayed and
            // nothing runs.
            if (engineFailure != null)
            {
                Reply(msg.Id, Ok(new { content = engineFailure.Output, is_error = true }));
                return;
            }
            // The matched token is logged and the reason is returned. The script text itself is
            // not logged.
            if (!safety.Allowed)
            {
                PluginLog.Warn("Bridge", "runAutocadCode refused: token=" + safety.MatchedToken);
                Reply(msg.Id, Ok(new { content = "Refused: " + safety.Reason + ".", is_error = true }));
                return;
            }

            // The drawing the request was aimed at is closed → run nothing,
            // for reads and writes.
            if (target.Closed)
            {
                // Reached only after the safety checks, so refused code is reported as refused
                // even when its drawing is closed.
                PluginLog.Info("Bridge", "runAutocadCode: pinned drawing is closed — nothing ran");
                Reply(msg.Id, Ok(ClosedReply(target)));
                return;
            }

            // Read-only: run on the target drawing's thread straight away
            if (!safety.IsWrite)
            {
                // Reads are queued for the pinned document, or with null when nothing is pinned.
                // In that case ExecuteOnAcadThread uses whichever drawing is active when the
                // action runs.
                AcadActionQueue.Enqueue(
                    () => ExecuteOnAcadThread(msg, target, code, isWriteRun: false, captureView, requestObj, captureArgError),
                    target.Pinned ? target.Doc : null);
                return;
            }

            // An unconfirmed write never executes. It is only compiled, and the page must send the
            // request again with confirmed = true.
            if (!isConfirmed)
            {
                // Compile-only pre-check BEFORE the approval card, run on the
                // target drawing's thread.
                AcadActionQueue.Enqueue(() =>
                {
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // Three outcomes: the engine is down, the code fails to compile (both relayed
                    // as is_error, with no approval card), or the code compiles and the page is
                    // asked for confirmation.
                    var compileError = AcadRoslynEngine.CheckCompile(code, out var compileFailure);
                    if (compileFailure != null)
                    {
                        PluginLog.Warn("Bridge", $"runAutocadCode compile check: engine down ({sw.ElapsedMilliseconds}ms)");
                        Reply(msg.Id, Ok(new { content = compileFailure.Output, is_error = true }));
                    }
                    else if (compileError != null)
                    {
                        PluginLog.Info("Bridge", $"runAutocadCode compile check: error ({sw.ElapsedMilliseconds}ms) — no approval card shown");
                        Reply(msg.Id, Ok(new { content = compileError.Output, is_error = true }));
                    }
                    else
                    {
                        PluginLog.Info("Bridge", $"runAutocadCode compile check: ok ({sw.ElapsedMilliseconds}ms); needs confirmation: {safety.MatchedToken}");
                        // The confirmed resend goes through this whole method again, including
                        // CheckSafety, so confirmation does not skip the safety check.
                        Reply(msg.Id, Ok(new
                        {
                            needs_confirmation = true,
                            is_write = true,
                            reason = safety.Reason,
                            operationToken = "",
                            is_error = false
                        }));
                    }
                }, target.Pinned ? target.Doc : null);
                return;
            }

            // Confirmed write: run through the write command on the target
            // drawing.
            if (isConfirmed && safety.IsWrite)
            {
                // A confirmed write needs a concrete document from the target. Without one,
                // nothing is queued.
                var homeDoc = target.Doc;
                if (homeDoc == null)
                {
                    Reply(msg.Id, Ok(new { content = "No drawing is open in AutoCAD.", is_error = true }));
                    return;
                }
                // The write command acts on the drawing in front, so a pinned drawing behind
                // another is refused here rather than changing the wrong drawing.
                if (target.InBackground)
                {
                    // AutoCAD applies the write command to whichever drawing is
                    // in front, so a pinned drawing in the background gets
                    // nothing.
                    PluginLog.Info("Bridge", "runAutocadCode: approved write, pinned drawing not in front — nothing ran");
                    Reply(msg.Id, Ok(new { content = Stamp(target,
                        "Nothing changed: " + target.FileName + " was not the drawing in front, and AutoCAD " +
                        "only applies a change to the drawing in front. Bring it to the front and approve again."),
                        is_error = true, nothing_ran = true }));
                    return;
                }
                // Opened before queueing, so the write lands in the current turn's undo group,
                // which endAgentTurn later closes.
                AgentUndoGroup.EnsureOpen(homeDoc);
                // Staged in the write command's own queue, not AcadActionQueue. It runs, and
                // replies, only when AutoCAD executes the command sent next.
                AgentWriteCommand.Enqueue(() =>
                    ExecuteOnAcadThread(msg, target, code, isWriteRun: true, captureView, requestObj, captureArgError));
                // the queued write runs when AutoCAD executes this command
                try { homeDoc.SendStringToExecute("SELLELIXAGENTAPPLY ", false, false, false); }
                catch (Exception ex)
                {
                    // If the command cannot be sent, the staged write is answered as a failure
                    // telling the user to clear any running command.
                    PluginLog.Error("Bridge", "could not queue the write command (reference " + PluginState.SessionId + ")", ex);
                    Reply(msg.Id, Ok(new { content = "Could not start the write: AutoCAD did not accept the command that applies it, so nothing in the drawing changed. Ask the user to finish or cancel any active AutoCAD command (Esc), then try again. (Reference: " + PluginState.SessionId + ")", is_error = true }));
                }
            }
        }

        /// <summary>
        /// Shared runner for queued reads and command-driven writes. It rechecks the drawing at run
        /// time, runs the snippet, optionally attaches a view image, and sends exactly one reply.
        /// </summary>
        private void ExecuteOnAcadThread(BridgeMessage msg, DrawingTarget target, string code, bool isWriteRun, bool captureView,
            Drawing.ViewCapture.CaptureRequest request = null, string captureArgError = null)
        {
            // Pinned requests use their own document. Unpinned ones use whatever drawing is active
            // at the moment the queued action runs.
            var doc = target.Pinned ? target.Doc : Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

            // Drawing closed between approval and execution → run NOTHING and
            // say so, instead of silently writing into some other drawing.
            if (target.Pinned && (doc == null || !DrawingTarget.IsOpen(doc)))
            {
                // The approval or queueing may have happened while the drawing was still open, so
                // its state is checked again here before running.
                Reply(msg.Id, Ok(ClosedReply(target)));
                return;
            }
            if (doc == null)
            {
                // Only unpinned requests reach this, when no drawing is active at run time.
                Reply(msg.Id, Ok(new { content = "No drawing is open in AutoCAD.", is_error = true }));
                return;
            }

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // isWriteRun tells the executor whether the run may change the drawing.
                var res = AcadCodeExecutor.Run(code, doc, isWriteRun, null);
                PluginLog.Info("Bridge", $"runAutocadCode write={isWriteRun} isError={res.IsError} engineFailure={res.IsEngineFailure} {sw.ElapsedMilliseconds}ms");
                var stamped = Stamp(target, res.Output);
                var payload = (object)new { content = stamped, is_error = res.IsError };

                // View capture: requested, or after a write, and only when the
                // snippet succeeded. Engine failures attach no image.
                bool attemptCapture = (captureView || isWriteRun) && !res.IsError && !res.IsEngineFailure;

                // A view can only be captured on the drawing in front.
                if (attemptCapture && target.Pinned && !DrawingTarget.IsActive(doc))
                {
                    // Replaces the payload so the note is visible. is_error keeps the snippet's
                    // own value, which is false whenever a capture was attempted.
                    payload = new
                    {
                        content = stamped + "\n\n" +
                                  "[view capture skipped: drawing not in front. The snippet's result above is unaffected.]",
                        is_error = res.IsError
                    };
                    attemptCapture = false;
                }

                // Example: a read with capture_view false and no framing gives no image. A
                // successful write with no capture arguments still attempts one with a null
                // request. A failed snippet or engine failure never gets one.
                if (attemptCapture)
                {
                    var capSw = System.Diagnostics.Stopwatch.StartNew();
                    // A pending argument error is turned into a capture result through
                    // CaptureArgError, so no image is taken and its note reaches the reply.
                    var cap = captureArgError != null
                        ? Drawing.ViewCapture.CaptureArgError(captureArgError)
                        : Drawing.ViewCapture.Capture(doc, request);
                    if (cap.Ok)
                    {
                        payload = new
                        {
                            content = stamped + "\n\n" + "[Attached: an image of " + cap.Note +
                                      ", captured after the snippet ran.]",
                            is_error = res.IsError,
                            view_image_b64 = cap.Base64,
                            view_image_media_type = cap.MediaType
                        };
                        // Logs only the media type, the Base64 length and the timing, never the
                        // image data.
                        PluginLog.Info("ViewCapture", $"attached {cap.MediaType} ({cap.Base64.Length} b64 chars, {capSw.ElapsedMilliseconds}ms)");
                    }
                    else
                    {
                        // A failed capture only adds a note. The snippet's output and is_error are
                        // kept.
                        PluginLog.Warn("ViewCapture", cap.Note);
                        payload = new
                        {
                            content = stamped + "\n\n" + "[View capture failed: " + cap.Note +
                                      ". The snippet's result above is unaffected.]",
                            is_error = res.IsError
                        };
                    }
                }

                // Each branch above sets payload and falls through to this single reply.
                // Exceptions are answered by the catch instead.
                Reply(msg.Id, Ok(payload));
            }
            catch (Exception ex) { Reply(msg.Id, Failure("AUTOCAD_REQUEST_FAILED", "AutoCAD couldn't complete this request. Please try again.", "runAutocadCode", ex)); }
        }

        // Drawing context line, pinned drawings only. Unpinned results are
        // returned unchanged.
        private static string Stamp(DrawingTarget target, string content)
        {
            // Example: with a pinned target whose FileName is A.dwg, output "3 lines" becomes
            // "Drawing: A.dwg\n3 lines".
            return target.Pinned
                ? "Drawing: " + target.FileName + "\n" + content
                : content;
        }

        // A turn aimed at a drawing nobody has open must end as something the
        // model can relay, not a tool error it retries.
        private static object ClosedReply(DrawingTarget target)
        {
            // drawing_closed lets the page tell this case apart from other errors. The text tells
            // the model to stop and report instead of trying again.
            return new
            {
                content = Stamp(target,
                    "Drawing closed: " + target.FileName + " is no longer open in AutoCAD, so nothing ran. " +
                    "Stop here: tell the user what you finished and what you did not, and that they " +
                    "can reopen the drawing and say \"continue\"."),
                is_error = true,
                drawing_closed = true
            };
        }

        private void HandleOnAcadThread(BridgeMessage msg, Document requested)
        {
            // Reads always use the drawing active when the queued action runs, and the check below
            // makes sure it is still the one the request was about.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                Reply(msg.Id, Err("No drawing is open in AutoCAD"));
                return;
            }
            // The active drawing changed between dispatch and execution:
            // read nothing rather than answer from a drawing the request
            // was not about.
            if (requested != null && (object)requested != doc)
            {
                // Name the drawing that was active when the request was made.
                var reqName = DrawingTarget.FileNameOf(DrawingTarget.IsOpen(requested) ? requested.Name : null);
                // The comparison above is by reference because of the object cast. A null
                // requested, meaning no drawing was active when the message arrived, skips the
                // comparison.
                PluginLog.Info("Bridge", msg.Type + ": active drawing changed since the request - nothing read");
                // When the requested drawing is no longer open, a null name is passed, and an
                // empty result selects the first message, which names no drawing.
                Reply(msg.Id, Err(string.IsNullOrEmpty(reqName)
                    ? "Nothing was read: the drawing that was active when this was asked is not open any more."
                    : $"Nothing was read: \"{reqName}\" was the active drawing when this was asked, but " +
                      $"\"{DrawingTarget.FileNameOf(doc.Name)}\" is active now. Switch back to it, or try again " +
                      "from the drawing you want."));
                return;
            }
            try
            {
                // Only these four types are read here. Anything else that TryHandleSync did not
                // take ends in the default error.
                switch (msg.Type)
                {
                    case "getDrawingContext":
                        Reply(msg.Id, Ok(Drawing.DrawingReader.BuildDrawingContext(doc)));
                        break;

                    case "getActiveLayout":
                        Reply(msg.Id, Ok(Drawing.DrawingReader.BuildActiveLayout(doc)));
                        break;

                    case "getEntityCounts":
                        Reply(msg.Id, Ok(Drawing.DrawingReader.BuildEntityCounts(doc)));
                        break;

                    case "zoomToHandle":
                        // A missing handle is passed as an empty string, and ZoomToHandle decides
                        // how to answer that.
                        Reply(msg.Id, Ok(Drawing.DrawingReader.ZoomToHandle(doc,
                            msg.Args?["handle"]?.ToString() ?? "")));
                        break;
                    default:
                        Reply(msg.Id, Err("unknown message type: " + msg.Type));
                        break;
                }
            }
            catch (Exception ex)
            {
                // The message type is used as the log context, so the log shows which read failed.
                Reply(msg.Id, Failure("AUTOCAD_REQUEST_FAILED", "AutoCAD couldn't complete this request. Please try again.", msg.Type, ex));
            }
        }

        // ----------------------------------------------------------------
        // OUTBOUND
        // ----------------------------------------------------------------
        public void Reply(string id, object payload)
        {
            // Replies from the AutoCAD thread are marshalled to the UI thread,
            // the only place the WebView may be used.
            if (!_dispatcher.CheckAccess()) { _dispatcher.BeginInvoke((Action)(() => Reply(id, payload))); return; }
            // Calls from other threads re-enter this method through BeginInvoke and return at
            // once, so they never wait for the post.
            try
            {
                // The page may have navigated since the request arrived. Replies to an untrusted
                // page are dropped without notice.
                if (!CurrentPageTrusted("reply")) return;
                // The { id, payload } envelope lets the page match each answer to its pending
                // request by id.
                _core.PostWebMessageAsJson(JsonConvert.SerializeObject(new { id = id, payload = payload }));
                PluginLog.Debug("Bridge", "-> reply (id=" + Truncate(id, 8) + ")");
            }
            catch (Exception ex) { PluginLog.Error("Bridge", "Reply failed for id=" + id, ex); }
        }

        /// <summary>
        /// Sends a message the page did not ask for, as { topic, payload } with no id. It uses the
        /// same UI-thread marshalling and origin recheck as Reply.
        /// </summary>
        public void Post(string topic, object payload)
        {
            // When called from another thread, the post is queued on the UI thread and this call
            // returns before it is sent.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.BeginInvoke((Action)(() => Post(topic, payload)));
                return;
            }
            try
            {
                // Pushes to an untrusted or unreadable page are dropped without notice.
                if (!CurrentPageTrusted("push")) return;
                // A disposed WebView2 shows up as ObjectDisposedException or as an
                // InvalidOperationException whose message mentions disposal. Both are logged at
                // debug level, and any other failure is logged as an error.
                _core.PostWebMessageAsJson(JsonConvert.SerializeObject(new { topic = topic, payload = payload }));
            }
            catch (ObjectDisposedException) { PluginLog.Debug("Bridge", "Post dropped — WebView2 disposed (topic=" + topic + ")"); }
            catch (InvalidOperationException e) when (e.Message.Contains("disposed")) { PluginLog.Debug("Bridge", "Post dropped — WebView2 disposed (topic=" + topic + ")"); }
            catch (Exception ex) { PluginLog.Error("Bridge", "Post failed for topic=" + topic, ex); }
        }
    }
}
