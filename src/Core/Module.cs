/*
 * Lets feature modules be switched on and off while the game runs, so a failing module stops
 * without stopping the game. ModuleRegistry keeps the created modules and, on Refresh, enables or
 * disables each one according to its ShouldRun. A module attaches hooks in RegisterHooks through
 * Hook, which records one remover per hook. Disable, or a failed start, runs those removers in
 * reverse order. Hook bodies wrapped in Run count errors in a row, and the fifth switches the
 * module to Faulted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BestiaryRedux.Core;

// Where a module stands.
public enum ModuleState
{
    Off,
    On,
    Faulted,   // stopped itself after repeated errors; switch it off and on to retry
    Broken     // did not start; reason in the log. Stays this way for the whole session.
}

internal static class ModuleRegistry
{
    private static readonly List<Module> modules = new();

    internal static void Add(Func<Module> create)
    {
        // A factory that throws leaves its module out of the list, so Refresh never sees it.
        try { modules.Add(create()); }
        catch (Exception e) { Log.Error("A module could not be created and was skipped: " + e); }
    }

    internal static void Refresh()
    {
        foreach (var module in modules)
        {
            try
            {
                // Refresh can run repeatedly: Enable ignores On, Broken and Faulted modules, and
                // Disable(Off) only acts on On modules or moves Faulted to Off. That
                // Faulted-to-Off step is what lets a later Refresh start the module again.
                if (module.ShouldRun) module.Enable();
                else module.Disable(ModuleState.Off);
            }
            catch (Exception e) { Log.Error("[" + module.Name + "] could not be switched: " + e); }
        }
    }
}

public abstract class Module
{
    private const int MaxErrorsInARow = 5;

    public ModuleState State { get; private set; }

    public abstract string Name { get; }
    public abstract bool ShouldRun { get; }

    public virtual bool NeedsClients => false;

    // Read in the handlers each round rather than once, so a pause can lift without anyone
    // leaving the lobby.
    protected bool ClientsReady()
    {
        if (!NeedsClients) return true;
        var pauseReason = BestiaryRedux.Net.NetworkModule.ClientPause;
        if (pauseReason == null) return true;
        // The warning is written once per round; later calls in the same round just return false.
        if (pauseLoggedRound != BestiaryRedux.Net.NetworkModule.Round)
        {
            pauseLoggedRound = BestiaryRedux.Net.NetworkModule.Round;
            Log.Warning("[" + Name + "] paused this round: " + pauseReason);
        }
        return false;
    }

    /// <summary>
    /// Starts at -1 so the first pause is logged.
    /// </summary>
    private int pauseLoggedRound = -1;

    protected abstract void RegisterHooks();
    protected virtual void OnDisable() { }

    protected void Hook(Action add, Action remove)
    {
        // The remover is recorded only after add succeeds; if add throws, Enable's catch removes
        // the hooks added before it.
        add();
        removers.Add(remove);
    }

    private readonly List<Action> removers = new();

    internal void Enable()
    {
        // Broken is never retried, and Faulted must first pass through Disable(Off).
        if (State == ModuleState.On || State == ModuleState.Broken || State == ModuleState.Faulted) return;
        errorsInARow = 0;
        try { RegisterHooksIsolated(); }
        catch (Exception e)
        {
            // Undoes the hooks added before the failure, so a half-started module leaves nothing
            // attached.
            RemoveHooks();
            State = ModuleState.Broken;
            Log.Error("[" + Name + "] could not start and stays off for this session (likely a game or "
                + "mod update changed something it needs): " + e.GetType().Name + ": " + e.Message);
            Log.Debug("[" + Name + "] " + e);
            return;
        }
        State = ModuleState.On;
        Log.Debug("[" + Name + "] on (" + removers.Count + " hooks)");
    }

    internal void Disable(ModuleState newState = ModuleState.Off)
    {
        if (State != ModuleState.On)
        {
            if (State == ModuleState.Faulted && newState == ModuleState.Off) State = ModuleState.Off;
            return;
        }
        try { OnDisable(); }
        catch (Exception e) { Log.Error("[" + Name + "] error while stopping: " + e); }
        RemoveHooks();
        State = newState;
        Log.Debug("[" + Name + "] off");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RegisterHooksIsolated() => RegisterHooks();

    private void RemoveHooks()
    {
        // Removers run in reverse order of adding. One that throws is logged and the rest still
        // run, and the list is cleared either way.
        for (int i = removers.Count - 1; i >= 0; i--)
        {
            try { removers[i](); }
            catch (Exception e) { Log.Error("[" + Name + "] could not remove a hook: " + e.Message); }
        }
        removers.Clear();
    }

    // Every hook body should go through these, so one broken method turns this module off
    // instead of the game forever.
    private int errorsInARow;

    protected void Run(Action body)
    {
        if (State != ModuleState.On) return;
        // A success resets the count, so only consecutive errors matter: four errors, one success
        // and then four errors never fault the module.
        try { body(); errorsInARow = 0; } catch (Exception e) { ReportError(e); }
    }

    protected T Run<T>(Func<T> body, T fallback)
    {
        if (State != ModuleState.On) return fallback;
        try { var result = body(); errorsInARow = 0; return result; }
        catch (Exception e) { ReportError(e); return fallback; }
    }

    protected void ReportError(Exception e)
    {
        // Errors reported after the module has stopped are not counted.
        if (State != ModuleState.On) return;
        errorsInARow++;
        Log.Error("[" + Name + "] error " + errorsInARow + "/" + MaxErrorsInARow + ": " + e);
        // With MaxErrorsInARow at 5, the fifth consecutive error disables the module as Faulted
        // and removes its hooks, and Run then returns early or gives the fallback.
        if (errorsInARow >= MaxErrorsInARow)
        {
            Log.Error("[" + Name + "] turned itself off after " + MaxErrorsInARow
                + " errors in a row. Switch it off and on again in the config to retry.");
            Disable(ModuleState.Faulted);
        }
    }
}
