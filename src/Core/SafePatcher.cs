/*
 * Patches the game one class at a time. Each [HarmonyPatch] class in the assembly is sorted into
 * the core, which has no FeatureAttribute, or into a named feature group. PatchAll must run first:
 * it fills Owners and Features, patches the core, then every feature not turned off in the config,
 * and only after that adds Guard to every patched method. At runtime Guard reads Owners, Features
 * and Off to trace a missing-member exception back to a feature or to the core. Callees caches IL
 * scans so that patch classes sharing helpers are read once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PortalNetwork.Core
{
    // The mod's Harmony.PatchAll() by hand: when the game changes, the mod turns off, not the game.
    //
    // Every patch class goes through its own processor, so one bad patch doesn't cost the others.
    // After patching, the IL of each patch class is scanned for members the game no longer has,
    // and every patched method gets a finalizer that turns off only the broken feature, or the
    // whole mod when the failing patch belongs to no feature.
    internal static class SafePatcher
    {
        /// <summary>
        /// Section and key of the config entry that ReadDisabledFeatures binds.
        /// </summary>
        private const string DebugSection = "Debug";
        private const string DisabledFeaturesKey = "DisabledFeatures";

        /// <summary>
        /// False until every core class has patched. TurnModOff sets it back to false, and nothing
        /// here turns it on again.
        /// </summary>
        public static bool ModEnabled { get; private set; }

        // On top of ModEnabled: only known features that haven't been turned off.
        public static bool IsOn(string feature)
            => ModEnabled && Features.ContainsKey(feature) && !Off.Contains(feature);

        private static readonly Assembly OurAssembly = typeof(SafePatcher).Assembly;
        /// <summary>
        /// Used both to add the finalizer and to recognise it among a method's patches in Unpatch
        /// and FindOwners.
        /// </summary>
        private static readonly MethodInfo GuardMethod = AccessTools.Method(typeof(SafePatcher), nameof(Guard));

        private static Harmony _harmony;
        private static ManualLogSource _log;
        /// <summary>
        /// Every patch class mapped to its feature name, or to null for a core class; FindOwners
        /// relies on null meaning core.
        /// </summary>
        private static readonly Dictionary<Type, string> Owners = new Dictionary<Type, string>();
        /// <summary>
        /// Keys are the exact FeatureAttribute names, so lookups here are case-sensitive; config
        /// names are matched to them without case.
        /// </summary>
        private static readonly Dictionary<string, List<Type>> Features = new Dictionary<string, List<Type>>();
        /// <summary>
        /// Filled by the config, by failed patching and by Guard; nothing is ever removed.
        /// </summary>
        private static readonly HashSet<string> Off = new HashSet<string>();
        /// <summary>
        /// Only methods whose IL scanned without a problem are stored, so a failing method is read
        /// again on each scan.
        /// </summary>
        private static readonly Dictionary<MethodBase, List<MethodBase>> Callees = new Dictionary<MethodBase, List<MethodBase>>();

        /// <summary>
        /// Returns false only when a core class fails, which leaves the mod unpatched and off.
        /// Feature failures still return true.
        /// </summary>
        public static bool PatchAll(Harmony harmony, ConfigFile config, ManualLogSource log)
        {
            _harmony = harmony;
            _log = log;

            var ungrouped = new List<Type>();
            foreach (Type type in AccessTools.GetTypesFromAssembly(OurAssembly))
            {
                if (!type.IsDefined(typeof(HarmonyPatch), false))
                {
                    continue;
                }

                // A class without FeatureAttribute gets null here, making it core.
                string feature = type.GetCustomAttribute<FeatureAttribute>()?.Name;
                Owners[type] = feature;
                if (feature == null)
                {
                    ungrouped.Add(type);
                }
                else if (Features.TryGetValue(feature, out List<Type> group))
                {
                    group.Add(type);
                }
                else
                {
                    Features[feature] = new List<Type> { type };
                }
            }

            // Ungrouped types are what the mod needs to run: one that can't be patched turns the whole mod off.
            HashSet<string> disabled = ReadDisabledFeatures(config);

            foreach (Type type in ungrouped)
            {
                if (!TryPatch(type, out string reason))
                {
                    // ModEnabled is still false, so TurnModOff unpatches at once, including core
                    // classes that patched earlier in this loop.
                    TurnModOff(type.Name + " couldn't be patched (" + reason + ")");
                    return false;
                }
            }

            // Set before features are patched, so from now on TurnModOff defers its unpatching and
            // IsOn depends on Off.
            ModEnabled = true;

            // A feature's types are all or nothing: one that can't be patched takes its whole group off.
            foreach (KeyValuePair<string, List<Type>> feature in Features)
            {
                if (disabled.Contains(feature.Key))
                {
                    // A feature turned off in the config is never patched, so there is nothing to
                    // unpatch.
                    Off.Add(feature.Key);
                    _log.LogInfo("Feature \"" + feature.Key + "\" is off: turned off in the config.");
                    continue;
                }

                foreach (Type type in feature.Value)
                {
                    if (!TryPatch(type, out string reason))
                    {
                        Off.Add(feature.Key);
                        // Removes the patches of the group's classes that had already patched,
                        // plus whatever the failing class left in place.
                        Unpatch(feature.Value);
                        _log.LogError("Feature \"" + feature.Key + "\" is off: " + type.Name + " couldn't be patched (" + reason + "). The game may have changed; the rest of the mod still works.");
                        break;
                    }
                }
            }

            // Added last, so guards land only on methods that are still patched after failed
            // groups were removed.
            AddGuards();
            return true;
        }

        // A typo in this is not an offence: LogWarning, and the mod keeps loading.
        private static HashSet<string> ReadDisabledFeatures(ConfigFile config)
        {
            var result = new HashSet<string>();
            // With no features, nothing can be turned off, and the config entry isn't created.
            if (Features.Count == 0)
            {
                return result;
            }

            string known = string.Join(", ", Features.Keys);
            // For example, " a, ,B" splits into three parts: the blank part is skipped, and each
            // of the others is kept or warned about.
            string[] names = config
                .Bind(DebugSection, DisabledFeaturesKey, "",
                    "For testing: features to turn off, separated by commas. Leave empty to play normally. Features: " + known + ".")
                .Value.Split(',');

            foreach (string requested in names)
            {
                string name = requested.Trim();
                if (name.Length == 0)
                {
                    continue;
                }

                // Stores the feature's own spelling, so later Contains checks against Features
                // keys match.
                string canonical = Features.Keys.FirstOrDefault(key => string.Equals(key, name, StringComparison.OrdinalIgnoreCase));
                if (canonical != null)
                {
                    result.Add(canonical);
                }
                else
                {
                    _log.LogWarning("DisabledFeatures: there is no feature called \"" + name + "\". Features: " + known + ".");
                }
            }

            return result;
        }

        private static bool TryPatch(Type type, out string reason)
        {
            try
            {
                // Applies just this class's patches. Any exception, such as a target method that
                // can't be found, becomes the reason in the catch.
                List<MethodInfo> patched = _harmony.CreateClassProcessor(type).Patch();

                // A class that patched can still use members the game no longer has;
                // the scan finds them before they are ever called.
                reason = patched != null && patched.Count > 0 ? FindMissingMember(type) : null;
                if (reason != null)
                {
                    // Left patched, it would throw on every call of the patched method.
                    Unpatch(new List<Type> { type });
                    return false;
                }

                return true;
            }
            catch (Exception exception)
            {
                // A class that threw part way may have left some patches in place; the callers'
                // Unpatch or UnpatchSelf removes them.
                reason = Describe(exception);
                return false;
            }
        }

        // Only what each patch's IL calls and accesses is checked: members looked up by name
        // at runtime are not.
        private static string FindMissingMember(Type type)
        {
            // The patch class and every type nested in it (lambdas, iterators).
            var pending = new Stack<MethodBase>();
            // The walk starts from every method and constructor, static or instance, public or
            // not, of the class and its nested types, not only the patch methods.
            foreach (Type other in AccessTools.GetTypesFromAssembly(OurAssembly).Where(t => Outermost(t) == type))
            {
                foreach (MethodBase method in other.GetMethods(AccessTools.allDeclared))
                {
                    pending.Push(method);
                }

                foreach (MethodBase constructor in other.GetConstructors(AccessTools.allDeclared))
                {
                    pending.Push(constructor);
                }
            }

            var seen = new HashSet<MethodBase>();
            // A depth-first walk over our own reachable methods. seen stops cycles such as
            // recursion or two helpers calling each other.
            while (pending.Count > 0)
            {
                MethodBase method = pending.Pop();
                if (!seen.Add(method))
                {
                    continue;
                }

                // A cached method already scanned clean, so only its callees are pushed again.
                if (!Callees.TryGetValue(method, out List<MethodBase> callees))
                {
                    callees = ReadCallees(method, out string problem);
                    if (problem != null)
                    {
                        // The first problem ends the walk; the message names the method whose IL
                        // holds the token that doesn't resolve.
                        return method.DeclaringType?.Name + "." + method.Name + " uses something the game no longer has (" + problem + ")";
                    }

                    Callees[method] = callees;
                }

                foreach (MethodBase callee in callees)
                {
                    pending.Push(callee);
                }
            }

            return null;
        }

        private static List<MethodBase> ReadCallees(MethodBase method, out string reason)
        {
            reason = null;
            var callees = new List<MethodBase>();
            // Abstract methods and methods without a body have no IL and yield no callees.
            byte[] il = method.IsAbstract ? null : method.GetMethodBody()?.GetILAsByteArray();
            if (il == null)
            {
                return callees;
            }

            // Without these type arguments, tokens that refer to generic parameters of the type or
            // method wouldn't resolve.
            Type[] typeArguments = method.DeclaringType is { IsGenericType: true } declared ? declared.GetGenericArguments() : null;
            Type[] methodArguments = method.IsGenericMethod ? method.GetGenericArguments() : null;
            try
            {
                foreach (int token in MemberTokens(il))
                {
                    // Resolving checks every referenced member, game ones included, so a missing
                    // game member surfaces here as the exception caught below.
                    MemberInfo member = method.Module.ResolveMember(token, typeArguments, methodArguments);
                    // Only methods of our own assembly are followed further; game and library
                    // members are checked but not walked.
                    if (member is MethodBase callee && callee.DeclaringType?.Assembly == OurAssembly)
                    {
                        // Its Callees entry is the generic method's definition
                        callees.Add(callee is MethodInfo info && callee.IsGenericMethod ? info.GetGenericMethodDefinition() : callee);
                    }

                    // Touching any member of one of our types also runs that type's static constructor
                    Type owner = member as Type ?? member.DeclaringType;
                    // A type token is its own owner; for any other member its declaring type is.
                    // Only our types that have a static constructor add one.
                    if (owner?.Assembly == OurAssembly && owner.TypeInitializer != null)
                    {
                        callees.Add(owner.TypeInitializer);
                    }
                }
            }
            catch (Exception exception)
            {
                // A token that doesn't resolve in our own IL: the same as the MissingMemberException a runtime
                // call would throw.
                reason = Describe(exception);
                // Null callees keep this method out of the Callees cache, since FindMissingMember
                // stops as soon as a reason is set.
                return null;
            }

            return callees;
        }

        // Walks the IL and yields the tokens of fields, methods and types, skipping every other
        // operand by its size.
        private static IEnumerable<int> MemberTokens(byte[] il)
        {
            var position = 0;
            while (position < il.Length)
            {
                // 0xfe is the prefix of two-byte opcodes. For example, fe 01 becomes
                // (short)0xfe01, the same negative short value that OpCode.Value holds, so the
                // lookup below matches.
                short opCode = il[position++];
                if (opCode == 0xfe)
                {
                    opCode = (short)(0xfe00 | il[position++]);
                }

                switch (OpCodesByValue[opCode].OperandType)
                {
                    case OperandType.InlineField:
                    case OperandType.InlineMethod:
                    case OperandType.InlineTok:
                    case OperandType.InlineType:
                        // A 4-byte metadata token, resolved later by ResolveMember.
                        yield return BitConverter.ToInt32(il, position);
                        position += 4;
                        break;
                    case OperandType.ShortInlineBrTarget:
                    case OperandType.ShortInlineI:
                    case OperandType.ShortInlineVar:
                        // These operands are a single byte.
                        position++;
                        break;
                    case OperandType.InlineVar:
                        position += 2;
                        break;
                    case OperandType.InlineI8:
                    case OperandType.InlineR:
                        position += 8;
                        break;
                    case OperandType.InlineSwitch:
                        // A switch operand is a 4-byte count n followed by n 4-byte targets, so a
                        // switch with 3 targets skips 4 + 12 = 16 bytes.
                        position += 4 + BitConverter.ToInt32(il, position) * 4;
                        break;
                    case OperandType.InlineNone:
                        break;
                    default:
                        position += 4; // InlineBrTarget, InlineI, InlineSig, InlineString: a 4-byte operand
                        break;
                }
            }
        }

        /// <summary>
        /// Every public OpCodes field keyed by its Value, built once. A byte that isn't found here
        /// throws, and ReadCallees' catch turns that into a problem for the method.
        /// </summary>
        private static readonly Dictionary<short, OpCode> OpCodesByValue = typeof(OpCodes)
            .GetFields(BindingFlags.Public | BindingFlags.Static)
            .Select(field => (OpCode)field.GetValue(null))
            .ToDictionary(code => code.Value, code => code);

        // Takes off only the given types' patches, and the guard of a method left with nothing
        // else, so healthy groups patching the same method keep theirs.
        private static void Unpatch(List<Type> types)
        {
            // The list is copied first so the loop doesn't enumerate a collection that unpatching
            // changes.
            foreach (MethodBase original in _harmony.GetPatchedMethods().ToList())
            {
                foreach (MethodInfo patch in OurPatches(original).ToList())
                {
                    // Matched by outermost class, so a patch method in a nested type still belongs
                    // to its group.
                    if (types.Contains(Outermost(patch.DeclaringType)))
                    {
                        _harmony.Unpatch(original, patch);
                    }
                }

                // All is true when Guard is our only remaining patch, and also when none of ours
                // remain; then the guard goes. A method that still has patches of ours keeps its
                // guard.
                if (OurPatches(original).All(patch => patch == GuardMethod))
                {
                    _harmony.Unpatch(original, GuardMethod);
                }
            }
        }

        private static IEnumerable<MethodInfo> OurPatches(MethodBase original)
        {
            // Only patches whose owner is this Harmony id count, so other mods' patches on the
            // same method are never touched.
            HarmonyLib.Patches info = Harmony.GetPatchInfo(original);
            return info == null
                ? Array.Empty<MethodInfo>()
                : info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers)
                    .Where(patch => patch.owner == _harmony.Id)
                    .Select(patch => patch.PatchMethod);
        }

        // A finalizer on every method we patched: it sees the exceptions our patches throw.
        private static void AddGuards()
        {
            foreach (MethodBase original in _harmony.GetPatchedMethods().ToList())
            {
                try
                {
                    // As a finalizer, Guard runs after the original and after every prefix and
                    // postfix, so it sees an exception from any of them.
                    _harmony.Patch(original, finalizer: new HarmonyMethod(GuardMethod));
                }
                catch (Exception exception)
                {
                    // The method keeps its other patches; it only loses the automatic switch-off.
                    _log.LogWarning("Couldn't guard " + original.DeclaringType?.Name + "." + original.Name + " (" + Describe(exception) + "); a game update that breaks it will show up as errors instead.");
                }
            }
        }

        // A finalizer swallows the exception only by not returning it. It returns what it receives
        // unless the exception is a missing member or type in a patch of ours.
        private static Exception Guard(Exception __exception, MethodBase __originalMethod)
        {
            // After a call that didn't throw, __exception is null, Innermost returns null, and
            // null goes back unchanged. Once the mod is off, or for any other exception type, the
            // exception passes through as it came.
            if (!ModEnabled || Innermost(__exception) is not (MissingMemberException or TypeLoadException))
            {
                return __exception;
            }

            HashSet<string> owners = FindOwners(__exception, __originalMethod, out bool core);
            if (core)
            {
                // Returning null then swallows the exception, so the caller doesn't see it.
                TurnModOff(Describe(__exception));
                return null;
            }

            if (owners.Count == 0)
            {
                // No owner means the exception isn't traced to our code, so it is left for the
                // game.
                return __exception;
            }

            foreach (string feature in owners)
            {
                // Off.Add is false for a feature that is already off, for example when several
                // calls fail before the deferred unpatch runs, so each feature is logged and
                // unpatched once.
                if (!Off.Add(feature))
                {
                    continue; // Already off.
                }

                _log.LogError("Feature \"" + feature + "\" is off: " + Describe(__exception) + ". The game may have changed; the rest of the mod still works.");

                // Unpatch only this group, back on the main thread.
                List<Type> types = Features[feature];
                // Until the deferred call runs, the group's patches stay in place, but IsOn
                // already reports the feature as off.
                ThreadingHelper.Instance.StartSyncInvoke(() => Unpatch(types));
            }

            return null;
        }

        // The first frame of ours on the stack names the owner. Without one, the patches on the
        // original method are looked at. An owner without a feature means the core: the whole mod.
        private static HashSet<string> FindOwners(Exception exception, MethodBase original, out bool core)
        {
            var result = new HashSet<string>();
            core = false;

            var evidence = false;
            // Frames run from the throw point outward, so the innermost frame of ours with a known
            // owner decides.
            foreach (StackFrame frame in new StackTrace(exception, false).GetFrames() ?? Array.Empty<StackFrame>())
            {
                // A frame with no declaring type is skipped by the null check.
                Type declaring = Outermost(frame.GetMethod()?.DeclaringType);
                if (declaring == null || declaring.Assembly != OurAssembly)
                {
                    continue;
                }

                // A frame of ours that isn't in Owners, such as a shared helper, only records that
                // our code was on the stack.
                evidence = true;
                if (Owners.TryGetValue(declaring, out string feature))
                {
                    core = feature == null;
                    if (!core)
                    {
                        result.Add(feature);
                    }

                    return result;
                }
            }

            if (!evidence)
            {
                // With no frame of ours, the set is empty and nothing is turned off.
                return result;
            }

            // No frame named an owner: fall back to our patches on the original method.
            foreach (MethodInfo patch in OurPatches(original))
            {
                // Every owned patch counts: a method patched by two features takes both off, and
                // any core patch there sets core.
                if (patch != GuardMethod && Owners.TryGetValue(Outermost(patch.DeclaringType), out string feature))
                {
                    if (feature == null)
                    {
                        core = true;
                    }
                    else
                    {
                        result.Add(feature);
                    }
                }
            }

            return result;
        }

        private static void TurnModOff(string reason)
        {
            // wasOn is true once PatchAll has finished patching the core.
            bool wasOn = ModEnabled;
            // Set first, so every later Guard passes exceptions through and the mod is turned off
            // only once.
            ModEnabled = false;
            _log.LogError("The mod is off: " + reason + ". The game may have changed; wait for an update of this mod.");

            // While the mod was on, this may run inside a guard: unpatch later on the main thread.
            if (wasOn)
            {
                ThreadingHelper.Instance.StartSyncInvoke(new Action(_harmony.UnpatchSelf));
            }
            else
            {
                // During PatchAll's core loop no guard runs yet, so unpatching at once is
                // possible.
                _harmony.UnpatchSelf();
            }
        }

        // Ownership is kept by the outermost type; stack frames and patches may name nested ones.
        private static Type Outermost(Type type)
        {
            // Null passes through as null, which callers treat as having no owner.
            while (type?.DeclaringType != null)
            {
                type = type.DeclaringType;
            }

            return type;
        }

        private static Exception Innermost(Exception exception)
        {
            // For example, a TargetInvocationException wrapping a MissingMethodException yields
            // the MissingMethodException, which Guard's MissingMemberException test matches.
            while (exception?.InnerException != null)
            {
                exception = exception.InnerException;
            }

            return exception;
        }

        private static string Describe(Exception exception)
        {
            // The innermost exception's type and the first line of its message.
            exception = Innermost(exception);
            // For example, a message "Method not found: X\nmore" gives "MissingMethodException:
            // Method not found: X".
            string message = exception.Message.Split('\n')[0].Trim();
            return exception.GetType().Name + ": " + message;
        }
    }
}
