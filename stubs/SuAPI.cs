// Stand-in for the game's mod loader (not the real one): it loads mods, binds private fields, and
// runs the host's updates through the extensions that mods register.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Game;

namespace SuAPI;

public interface IMod
{
    string Name { get; }
    string Version { get; }
    void OnLoad(IModEventBus bus, IModInjector injector);
    void OnUnload();
}

public interface IModInjector { }

public interface IModEventBus
{
    UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) where T : IUpdateable;
    IDisposable RegisterScreenExtension<T>(string screenName, string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : Screen;
}

public enum EventPriority { After }

public readonly struct InvocationResult { }

/// <summary>Returns a reference to a field of the object, so that writing through it changes the field.</summary>
public delegate ref TField ModFieldRef<TObject, TField>(TObject obj);

public abstract class UpdateExtension<T>(T host) where T : IUpdateable
{
    public T Host { get; } = host;
    /// <summary>Runs the host's own update.</summary>
    public virtual void Update(float dt) => Host.Update(dt);
    public virtual void AfterUpdate(float dt, InvocationResult result) { }
}

public abstract class ScreenExtension<T>(T host) where T : Screen
{
    public T Host { get; } = host;
    /// <summary>Runs the screen's own update.</summary>
    public virtual void Update() => Host.Update();
    public virtual void AfterUpdate(InvocationResult result) { }
}

/// <summary>Keeps a registration until it is disposed.</summary>
public sealed class UpdateExtensionToken(Action dispose) : IDisposable
{
    public void Dispose() => dispose();
}

public sealed class ModFieldBinder
{
    /// <summary>Binds the named private instance field of TObject, which must be of type TField.</summary>
    public ModFieldRef<TObject, TField> BindFieldRef<TObject, TField>(string name)
    {
        var field = typeof(TObject).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        if (field == null || field.FieldType != typeof(TField)) throw new MissingFieldException(typeof(TObject).FullName, name);
        var method = new DynamicMethod(name, typeof(TField).MakeByRefType(), [typeof(TObject)], typeof(TObject), true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldflda, field);
        il.Emit(OpCodes.Ret);
        return method.CreateDelegate<ModFieldRef<TObject, TField>>();
    }
}

public sealed class ModLoader : IModEventBus, IModInjector
{
    /// <summary>A registered factory, with the extension it made for each host object.</summary>
    sealed class Registration(Type type, string screenName, Func<object, object> factory)
    {
        // Held weakly, as the host drops an object's extensions with the object.
        readonly ConditionalWeakTable<object, object> m_extensions = new();
        public bool Serves(object host) => type.IsInstanceOfType(host) && (screenName == null || ((Screen)host).Name == screenName);
        public object ExtensionFor(object host) => m_extensions.GetValue(host, h => factory(h));
    }

    readonly List<Registration> m_registrations = [];

    public ModFieldBinder ModParentField { get; } = new();

    /// <summary>Creates every mod type of the assembly and loads it.</summary>
    public List<IMod> Load(Assembly assembly)
    {
        var mods = assembly.GetTypes().Where(t => typeof(IMod).IsAssignableFrom(t) && !t.IsAbstract).Select(t => (IMod)Activator.CreateInstance(t)).ToList();
        foreach (var mod in mods) mod.OnLoad(this, this);
        return mods;
    }

    public UpdateExtensionToken RegisterUpdateExtension<T>(string name, Func<T, UpdateExtension<T>> factory, EventPriority priority) where T : IUpdateable
        => Register(new Registration(typeof(T), null, host => factory((T)host)));

    public IDisposable RegisterScreenExtension<T>(string screenName, string name, Func<T, ScreenExtension<T>> factory, EventPriority priority) where T : Screen
        => Register(new Registration(typeof(T), screenName, host => factory((T)host)));

    UpdateExtensionToken Register(Registration registration)
    {
        m_registrations.Add(registration);
        return new UpdateExtensionToken(() => m_registrations.Remove(registration));
    }

    List<TExtension> ExtensionsFor<TExtension>(object host)
        => m_registrations.Where(r => r.Serves(host)).Select(r => (TExtension)r.ExtensionFor(host)).ToList();

    /// <summary>Updates the host object through its extensions, or alone when it has none.</summary>
    public void Update<T>(T host, float dt) where T : IUpdateable
    {
        var extensions = ExtensionsFor<UpdateExtension<T>>(host);
        if (extensions.Count == 0) host.Update(dt);
        foreach (var extension in extensions) extension.Update(dt);
        foreach (var extension in extensions) extension.AfterUpdate(dt, default);
    }

    public void UpdateScreen<T>(T screen) where T : Screen
    {
        var extensions = ExtensionsFor<ScreenExtension<T>>(screen);
        if (extensions.Count == 0) screen.Update();
        foreach (var extension in extensions) extension.Update();
        foreach (var extension in extensions) extension.AfterUpdate(default);
    }
}
