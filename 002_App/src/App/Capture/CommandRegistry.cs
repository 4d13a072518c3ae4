/*
 * Binds each alias in a dictionary as an AutoCAD command whose handler sends the mapped command
 * string, plus a newline, to the active document. Registration goes through an AddCommand overload
 * on Utils that is found by reflection and cached. If no overload matches, nothing is bound.
 * BoundAssets and Handlers share case-insensitive alias keys and are filled and emptied together.
 * RegisterCommands calls UnregisterAll first, so each call replaces the previous set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;

using App.Strings;

using IApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace App.Capture
{
    /// <summary>
    /// エイリアスコマンドを AutoCAD に動的登録し、実行時に対応するコマンド文字列を
    /// アクティブ図面へ送信する。
    /// </summary>
    internal static class CommandRegistry
    {
        // ---------------------------------------------------------------
        // 公開 API
        // ---------------------------------------------------------------

        public static int Count => BoundAssets.Count;

        public static void RegisterCommands(IReadOnlyDictionary<string, string> aliasToCommand)
        {
            // 旧束縛を解除して引数セットを再バインドする。
            UnregisterAll();

            // The check runs after unbinding, so when no overload is found the old aliases are
            // already gone and none are added.
            if (!dynamicDeliveryAvailable())
            {
                PaletteHost.LogMessage(StringTable.StringAt126());
                return;
            }

            foreach (KeyValuePair<string, string> item in aliasToCommand)
            {
                // Entries whose target is not in knownCommands are skipped. Aliases that differ
                // only by case collide in BoundAssets, so only the first one enumerated is bound.
                if (!PaletteHost.knownCommands.Contains(item.Value) || BoundAssets.ContainsKey(item.Key))
                {
                    continue;
                }

                try
                {
                    AliasCommandSender sender = new AliasCommandSender(item.Value);
                    Action action = sender.SendCommand;
                    // Rebinds the sender's SendCommand to the reflected parameter type so that
                    // AddCommand accepts it.
                    Delegate trampoline = Delegate.CreateDelegate(delegateType!, sender, action.Method);

                    // The alias is passed in both the second and third positions, and the same
                    // group string is later used by RemoveCommand.
                    addCommandMethod!.Invoke(null, new object[]
                    {
                        StringTable.StringAt125(),
                        item.Key,
                        item.Key,
                        CommandFlags.Modal,
                        trampoline,
                    });

                    // Holding the sender and delegate here keeps them referenced while the command
                    // stays registered.
                    Handlers[item.Key] = (sender, trampoline);
                    BoundAssets[item.Key] = item.Value;
                }
                catch (System.Exception ex)
                {
                    // A failing alias writes no map entry, so it is neither counted nor
                    // unregistered later.
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }

            // This fires only when there was input but nothing bound, for example when every
            // target is unknown.
            if (aliasToCommand.Count > 0 && BoundAssets.Count == 0)
            {
                PaletteHost.LogMessage(StringTable.StringAt127());
            }
        }

        public static void UnregisterAll()
        {
            // The keys are copied because entries are removed inside the loop. If RemoveCommand
            // throws, the alias stays in both maps and is retried on the next call.
            foreach (string alias in BoundAssets.Keys.ToList())
            {
                try
                {
                    Autodesk.AutoCAD.Internal.Utils.RemoveCommand(StringTable.StringAt125(), alias);
                    BoundAssets.Remove(alias);
                    Handlers.Remove(alias);
                }
                catch (System.Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(ex);
                }
            }
        }

        // ---------------------------------------------------------------
        // 内部状態
        // ---------------------------------------------------------------

        private static readonly Dictionary<string, string> BoundAssets = new(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, (AliasCommandSender Target, Delegate Trampoline)> Handlers = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A failed lookup leaves these fields null, so the next call searches again.
        /// </summary>
        private static System.Reflection.MethodInfo? addCommandMethod;
        private static Type? delegateType;

        private static bool dynamicDeliveryAvailable()
        {
            if (addCommandMethod is not null && delegateType is not null)
            {
                return true;
            }

            addCommandMethod = typeof(Utils).GetMethods(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(m =>
                    m.Name == "AddCommand" &&
                    m.GetParameters().Length == 5 &&
                    m.GetParameters()[0].ParameterType == typeof(string) &&
                    m.GetParameters()[3].ParameterType == typeof(CommandFlags) &&
                    typeof(Delegate).IsAssignableFrom(m.GetParameters()[4].ParameterType));

            delegateType = addCommandMethod?.GetParameters()[4].ParameterType;

            return addCommandMethod is not null && delegateType is not null;
        }

        private sealed class AliasCommandSender
        {
            private readonly string target;

            public AliasCommandSender(string command)
            {
                target = command;
            }

            public void SendCommand()
            {
                // With no active document, nothing is sent.
                IApp.DocumentManager.MdiActiveDocument?.SendStringToExecute(target + "\n", true, false, false);
            }
        }
    }
}
