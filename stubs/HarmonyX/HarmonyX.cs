// Stand-in for HarmonyX's extra Harmony calls (not HarmonyX's code): written from RavenIsle's calls, over Lib.Harmony.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace HarmonyLib
{
    public static partial class HarmonyXExtensions
    {
        // Applies every method of the type that names its own target with [HarmonyPatch] (a class-level
        // [HarmonyPatch] gives defaults); the kind comes from [HarmonyPrefix] etc. or the method's name.
        public static void PatchAll(this Harmony harmony, Type type)
        {
            var classAttrs = type.GetCustomAttributes<HarmonyPatch>(true).ToList();
            foreach (MethodInfo patch in type.GetMethods(AccessTools.allDeclared))
            {
                var attrs = patch.GetCustomAttributes<HarmonyPatch>(true).ToList();
                // A method without its own [HarmonyPatch] is skipped even when the class names a
                // target; Harmony would patch that class-level target with methods named Prefix,
                // Postfix and the like.
                if (attrs.Count == 0) continue;
                var hm = new HarmonyMethod(patch);
                // Only a [HarmonyPriority] on the method itself is read, and [HarmonyBefore] and
                // [HarmonyAfter] are ignored; Harmony also takes these from the class and orders
                // patches by them.
                var prio = patch.GetCustomAttribute<HarmonyPriority>();
                if (prio != null) hm.priority = prio.info.priority;
                string kind = Kind(patch);
                foreach (HarmonyMethod target in Targets(classAttrs, attrs))
                {
                    MethodBase original = Find(target, patch);
                    harmony.Patch(original,
                        prefix: kind == "prefix" ? hm : null,
                        postfix: kind == "postfix" ? hm : null,
                        transpiler: kind == "transpiler" ? hm : null,
                        finalizer: kind == "finalizer" ? hm : null);
                }
            }
        }

        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);

        private static string Kind(MethodInfo patch)
        {
            if (patch.IsDefined(typeof(HarmonyPrefix), true)) return "prefix";
            if (patch.IsDefined(typeof(HarmonyPostfix), true)) return "postfix";
            if (patch.IsDefined(typeof(HarmonyTranspiler), true)) return "transpiler";
            if (patch.IsDefined(typeof(HarmonyFinalizer), true)) return "finalizer";
            string name = patch.Name.ToLowerInvariant();
            if (name is "prefix" or "postfix" or "transpiler" or "finalizer") return name;
            throw new ArgumentException("Patch " + patch.DeclaringType.FullName + "." + patch.Name + " has a [HarmonyPatch] target but no kind ([HarmonyPrefix], [HarmonyPostfix], ...)");
        }

        // An attribute naming a type after a complete target starts a new one; the others fill in the current one.
        private static List<HarmonyMethod> Targets(List<HarmonyPatch> classAttrs, List<HarmonyPatch> attrs)
        {
            var list = new List<HarmonyMethod>();
            HarmonyMethod current = null;
            foreach (HarmonyPatch a in attrs)
            {
                if (current == null || a.info.declaringType != null && Complete(current))
                {
                    current = Merge(new HarmonyMethod(), classAttrs);
                    list.Add(current);
                }
                Merge(current, new[] { a });
            }
            return list;
        }

        private static bool Complete(HarmonyMethod t) => t.methodName != null || t.methodType is not (null or MethodType.Normal);

        private static HarmonyMethod Merge(HarmonyMethod into, IEnumerable<HarmonyPatch> attrs)
        {
            foreach (HarmonyPatch a in attrs)
            {
                HarmonyMethod i = a.info;
                if (i == null) continue;
                into.declaringType = i.declaringType ?? into.declaringType;
                into.methodName = i.methodName ?? into.methodName;
                into.argumentTypes = i.argumentTypes ?? into.argumentTypes;
                into.methodType = i.methodType ?? into.methodType;
            }
            return into;
        }

        private static MethodBase Find(HarmonyMethod t, MethodInfo patch)
        {
            MethodBase found = null;
            Type type = t.declaringType;
            string name = t.methodName;
            if (type != null)
            {
                switch (t.methodType ?? MethodType.Normal)
                {
                    case MethodType.Getter: found = AccessTools.PropertyGetter(type, name); break;
                    case MethodType.Setter: found = AccessTools.PropertySetter(type, name); break;
                    case MethodType.Constructor: found = AccessTools.Constructor(type, t.argumentTypes); break;
                    case MethodType.StaticConstructor: found = type.TypeInitializer; break;
                    default:
                        if (name == null) break;
                        if (t.argumentTypes != null) { found = AccessTools.Method(type, name, t.argumentTypes); break; }
                        for (Type c = type; c != null && found == null; c = c.BaseType)
                            found = c.GetMethods(AccessTools.allDeclared).FirstOrDefault(m => m.Name == name);
                        break;
                }
            }
            if (found == null)
                throw new MissingMethodException("Patch " + patch.DeclaringType.FullName + "." + patch.Name + ": its target "
                    + (type?.FullName ?? "(no type)") + "." + (name ?? t.methodType?.ToString() ?? "(no method)")
                    + (t.argumentTypes != null ? "(" + string.Join(", ", t.argumentTypes.Select(a => a?.Name)) + ")" : "") + " was not found");
            return found;
        }
    }
}
