// Stand-in for the IL2CPP interop layer (Il2CppInterop, and the older UnhollowerBaseLib) and for
// the loader's Harmony attribute that Lib.Harmony lacks.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.Injection
{
    /// <summary>
    /// Records the plug-in's types registered with IL2CPP; GameObject.AddComponent refuses a
    /// plug-in type that is not registered, as under IL2CPP.
    /// </summary>
    public static class ClassInjector
    {
        private static readonly HashSet<Type> registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => registered.Add(typeof(T));

        public static bool IsTypeRegisteredInIl2Cpp(Type type) => registered.Contains(type);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The interop's cast of a game object to its real type, null where it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace UnhollowerBaseLib
{
    public class Il2CppReferenceArray<T> : List<T> where T : class
    {
    }
}

namespace HarmonyLib
{
    /// <summary>The loader's Harmony fork marks patches with it; here it is a plain attribute.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute
    {
    }
}
