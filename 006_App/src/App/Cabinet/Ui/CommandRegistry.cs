/*
 * Registers command aliases in AutoCAD at runtime. Each alias key becomes a modal command that,
 * when run, sends its mapped internal command name to the active document. The registration method
 * on the internal utilities type is found by reflection, then cached together with its delegate
 * parameter type. Both dictionaries record what was registered, so a later call can remove every
 * alias before a new set is registered.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcAppInternal = Autodesk.AutoCAD.Internal.Utils;

namespace App.Cabinet.Ui;

internal static class CommandRegistry
{
    private const string MarkerXData = "ELVAVIO_ALIAS";

    private static MethodInfo? RegisterMethodCache;
    private static Type? ExecuteDelegateTypeCache;

    private static readonly Dictionary<string, string> RegisteredAliases =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, (CommandInvoker Target, Delegate Handler)> RegisteredDelegates =
        new(StringComparer.OrdinalIgnoreCase);

    public static int Count => RegisteredAliases.Count;

    private static bool ResolveExecution()
    {
        // Reflection runs only until a match is found. A failed lookup is not cached and is
        // retried on the next call.
        if (RegisterMethodCache is not null && ExecuteDelegateTypeCache is not null) return true;
        // Matches by name and shape: five parameters, with a string first, CommandFlags fourth and
        // a delegate-typed fifth. That fifth parameter's exact type is then used to build the
        // handlers.
        RegisterMethodCache = typeof(AcAppInternal).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .FirstOrDefault(m => m.Name == StringTable.GetAddCommandMethodName() && m.GetParameters().Length == 5 &&
                m.GetParameters()[0].ParameterType == typeof(string) &&
                m.GetParameters()[3].ParameterType == typeof(CommandFlags) &&
                typeof(Delegate).IsAssignableFrom(m.GetParameters()[4].ParameterType));
        ExecuteDelegateTypeCache = RegisterMethodCache?.GetParameters()[4].ParameterType;
        return RegisterMethodCache is not null && ExecuteDelegateTypeCache is not null;
    }

    public static void UnregisterAllCommands()
    {
        // The keys are copied with ToList because entries are removed during the loop.
        foreach (var commandName in RegisteredAliases.Keys.ToList())
        {
            try
            {
                // If RemoveCommand throws, the alias stays in both dictionaries and is tried again
                // on the next unregister or register.
                AcAppInternal.RemoveCommand(StringTable.GetCachedString137(), commandName);
                RegisteredAliases.Remove(commandName);
                RegisteredDelegates.Remove(commandName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }

    public static void RegisterCommands(IReadOnlyDictionary<string, string> aliases)
    {
        // This is the same teardown as UnregisterAllCommands, so the new map replaces the old one
        // rather than adding to it.
        foreach (var commandName in RegisteredAliases.Keys.ToList())
        {
            try
            {
                AcAppInternal.RemoveCommand(StringTable.GetCachedString137(), commandName);
                RegisteredAliases.Remove(commandName);
                RegisteredDelegates.Remove(commandName);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        if (!ResolveExecution())
        {
            WorkbenchHost.ShowMessage(StringTable.GetCachedString138());
            return;
        }

        foreach (var pair in aliases)
        {
            // Only targets listed in WorkbenchHost.internalCommandNames are registered. Any other
            // value is skipped silently.
            if (!WorkbenchHost.internalCommandNames.Contains(pair.Value)) continue;
            // Keys that differ only in case count as duplicates here, because comparison is
            // case-insensitive, so the first one wins.
            if (RegisteredAliases.ContainsKey(pair.Key)) continue;
            try
            {
                var command = new CommandInvoker(pair.Value);
                Action executeAction = command.SendCommand;
                // Binds SendCommand's MethodInfo to this invoker under the delegate type the
                // register method expects, since a plain Action cannot be passed in directly.
                Delegate executeDelegate = Delegate.CreateDelegate(
                    ExecuteDelegateTypeCache!,
                    command,
                    executeAction.Method);
                RegisterMethodCache!.Invoke(null,
                    new object[] { StringTable.GetCachedString137(), pair.Key, pair.Key, CommandFlags.Modal, executeDelegate });
                // Holding the invoker and delegate in a static dictionary keeps them reachable
                // while the command stays registered.
                RegisteredDelegates[pair.Key] = (command, executeDelegate);
                RegisteredAliases[pair.Key] = pair.Value;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        // The message appears only when aliases were requested but none registered. For example,
        // three aliases whose targets are all unknown give zero registrations, so it shows.
        if (aliases.Count > 0 && RegisteredAliases.Count == 0)
            WorkbenchHost.ShowMessage(StringTable.GetCachedString139());
    }

    private sealed class CommandInvoker
    {
        private readonly string _commandName;

        public CommandInvoker(string commandName)
        {
            _commandName = commandName;
        }

        public void SendCommand()
        {
            // The command name is queued into the active document's command stream. Nothing
            // happens when no document is open.
            Application.DocumentManager.MdiActiveDocument?.SendStringToExecute(
                _commandName + StringTable.GetCommandTerminator(), true, false, false);
        }
    }
}
