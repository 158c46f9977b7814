/*
 * Drives the one-time-code screen for the identity flow, plus a notifications list that opens
 * rooms. CodeStepScope keeps the code field tidy, verifies automatically once six digits are
 * entered, and counts down the resend button. Account deletion reuses the same code, sent together
 * with the stored email. ShowNotifications fetches items from a server and adds one button per
 * valid entry.
 */
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    internal enum SecretKind { Email, Code }

    private struct HudLayoutScope
    {
        public Vector2 size;
        public Main main;
        public HudForm form;
    }

    private sealed partial class CodeStepScope
    {
        internal void ConfirmDelete()
        {
            // Caching the delegate with ??= hands RunBusy the same Func on every confirm.
            identity.RunBusy(verify, Loc.T("godot.main.identity.deleting"), deleteAccount ??= DeleteAccount);
        }

        internal Task DeleteAccount()
        {
            return identity.DeleteAccountAsync(new JsonObject
            {
                ["email"] = identity.email,
                ["code"] = code.Text
            });
        }

        internal void Verify()
        {
            identity.VerifyCode(code.Text, verify);
        }

        internal void OnCodeChanged(string text)
        {
            // The field is rewritten only when the text returned by Digits differs. The caret then
            // moves to the end so typing continues after the cleaned text.
            string digits = Digits(text);
            if (digits != code.Text)
            {
                code.Text = digits;
                code.CaretColumn = digits.Length;
            }

            // The button is enabled at six or more characters, but automatic verification fires
            // only at exactly six. While deleting, that automatic step is skipped so the code is
            // kept for the delete request.
            verify.Disabled = digits.Length < 6;
            if (digits.Length == 6 && !deleting)
            {
                identity.VerifyCode(digits, verify);
            }
        }

        internal void Paste()
        {
            // The pasted text goes through the same cleaning and auto-verify path as typing.
            OnCodeChanged(DisplayServer.ClipboardGet());
        }

        internal void Resend()
        {
            identity.SendCode(identity.email, resend);
        }

        internal void UpdateResend()
        {
            // A freed or detached button ends the one-second timer chain.
            if (!GodotObject.IsInstanceValid(resend) || !resend.IsInsideTree())
            {
                return;
            }

            long remaining = (long)(identity.resendAt - Time.GetTicksMsec());
            resend.Disabled = remaining > 0;
            // The seconds shown are rounded up. For example, 1500 ms gives (1500+999)/1000 = 2,
            // and 1 ms gives 1.
            resend.Text = remaining > 0
                ? Loc.T("godot.main.identity.resend_in", (remaining + 999) / 1000)
                : Loc.T("godot.main.identity.resend");
            if (remaining > 0)
            {
                identity.owner.GetTree().CreateTimer(1).Timeout += UpdateResend;
            }
        }
    }

    private async Task ShowNotifications(string server)
    {
        NotificationListScope scope = new() { main = this, server = server };
        JsonObject result = await _network.Request(scope.server, "/v1/me/notifications", Godot.HttpClient.Method.Get, null, _token);
        Heading(Loc.T("godot.main.multiplayer.notifications"), Loc.T("godot.main.notifications.description"));
        // A missing or non-array items field is treated as an empty list.
        JsonArray items = result["items"] as JsonArray ?? [];
        if (items.Count == 0)
        {
            Label(_panel, Loc.T("godot.main.notifications.empty"), 13);
        }

        foreach (JsonNode? itemNode in items)
        {
            NotificationScope item = new() { list = scope, id = itemNode?["id"]?.GetValue<string>(), room = itemNode?["roomId"]?.GetValue<string>() };
            // Entries lacking either id or roomId are skipped silently.
            if (item.id is not null && item.room is not null)
            {
                Button(_panel, Loc.T("godot.main.notifications.entry", [itemNode?["read"]?.GetValue<bool>() == true ? Loc.T("godot.main.notifications.read") : Loc.T("godot.main.notifications.new"), itemNode?["revision"]?.ToString()]), item.OpenRoom);
            }
        }

        Button(_panel, Loc.T("godot.main.back"), ShowMultiplayer);
    }
}
