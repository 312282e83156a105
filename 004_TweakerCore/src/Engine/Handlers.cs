using Tweaker.Core.Model;

namespace Tweaker.Core.Engine;

/// <summary>
/// Reads and writes one kind of <see cref="TweakAction"/>. The engine makes every machine read and
/// write through these; Tweaker.Windows.Handlers implements them for Windows.
/// </summary>
public interface IActionHandler
{
    /// <summary>The action type this handler serves (exact type).</summary>
    Type ActionType { get; }
    /// <summary>The current machine value.</summary>
    ActionState Read(TweakAction action);
    /// <summary>The value the machine has once the action is written.</summary>
    ActionState Target(TweakAction action);
    /// <summary>Writes the action's target.</summary>
    void Write(TweakAction action);
    /// <summary>Puts a recorded state back; a state with Exists false removes the value.</summary>
    void Restore(TweakAction action, ActionState state);
    bool RequiresAdmin(TweakAction action);
    /// <summary>One human line, e.g. "HKCU\...\GameDVR_Enabled".</summary>
    string Describe(TweakAction action);
    /// <summary>The action made concrete before it is recorded (e.g. the active power plan filled in).</summary>
    TweakAction Pin(TweakAction action) => action;
}

/// <summary>Typed base for handlers of one action record.</summary>
public abstract class ActionHandler<T> : IActionHandler where T : TweakAction
{
    public Type ActionType => typeof(T);
    public abstract ActionState Read(T action);
    public abstract ActionState Target(T action);
    public abstract void Write(T action);
    public abstract void Restore(T action, ActionState state);
    public abstract bool RequiresAdmin(T action);
    public abstract string Describe(T action);
    public virtual T Pin(T action) => action;

    ActionState IActionHandler.Read(TweakAction action) => Read((T)action);
    ActionState IActionHandler.Target(TweakAction action) => Target((T)action);
    void IActionHandler.Write(TweakAction action) => Write((T)action);
    void IActionHandler.Restore(TweakAction action, ActionState state) => Restore((T)action, state);
    bool IActionHandler.RequiresAdmin(TweakAction action) => RequiresAdmin((T)action);
    string IActionHandler.Describe(TweakAction action) => Describe((T)action);
    TweakAction IActionHandler.Pin(TweakAction action) => Pin((T)action);
}

/// <summary>Maps each action type to its handler.</summary>
public sealed class HandlerRegistry
{
    private readonly Dictionary<Type, IActionHandler> _handlers;

    public HandlerRegistry(IEnumerable<IActionHandler> handlers) =>
        _handlers = handlers.ToDictionary(h => h.ActionType);

    /// <summary>The handler for the action's exact type, or null when none is registered.</summary>
    public IActionHandler? Find(TweakAction action) => _handlers.GetValueOrDefault(action.GetType());
}
