using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;

namespace BestiaryRedux.ItemUse;

/// <summary>
/// Reads an item's own method code (CIL) for anything that needs a player,
/// following calls into methods this mod can also see.
/// </summary>
///
/// <remarks>
/// Purpose: the catalog can tell specific things from specific code
/// (playerHeldBy), but a modded item whose effect goes through another call -
/// the player controller is the usual one - needs its own code read before it
/// is tried. Nothing is run: every instruction that names a field, method or
/// token is read for its operand, and sorted.
/// </remarks>
internal static class CodeScan {
    /// <summary>
    /// Calls are followed at most three levels below the item's own method; deeper code is not
    /// read.
    /// </summary>
    private const int MaxDepth = 3;

    /// <summary>
    /// Every opcode by its 16-bit value, so a two-byte opcode (0xFE prefix) is looked up as 0xFE00
    /// | second byte.
    /// </summary>
    private static readonly Dictionary<short, OpCode> opcodes = typeof(OpCodes)
        .GetFields(BindingFlags.Public | BindingFlags.Static)
        .Select(f => f.GetValue(null))
        .OfType<OpCode>()
        .ToDictionary(o => o.Value);

    /// <summary>null for no reason found in `method` or in code it calls, else the reason.</summary>
    internal static string NeedsPlayer(MethodInfo method, Type itemType)
        => Scan(method, itemType, 0, new HashSet<MethodBase>());

    private static string Scan(
        MethodBase m, Type itemType, int depth, HashSet<MethodBase> visited) {
        // The visited set is shared by the whole scan, which also stops recursion between methods
        // that call each other.
        if (!visited.Add(m)) return null;                 // already looked at
        byte[] il;
        try { il = m.GetMethodBody()?.GetILAsByteArray(); } catch { return null; }
        if (il == null) return null;                      // no code, nothing to read

        // Generic arguments are needed so tokens inside generic types or methods resolve to the
        // right member.
        var typeArgs = m.DeclaringType != null && m.DeclaringType.IsGenericType
            ? m.DeclaringType.GetGenericArguments() : Type.EmptyTypes;
        var methodArgs = m.IsGenericMethod ? m.GetGenericArguments() : Type.EmptyTypes;

        for (var i = 0; i < il.Length;) {
            short code = il[i++];
            if (code == 0xFE && i < il.Length) code = (short)(0xFE00 | il[i++]);
            // Without the opcode the operand size is unknown, so the rest of the bytes cannot be
            // read; the method counts as needing nothing.
            if (!opcodes.TryGetValue(code, out var op)) return null;   // unknown opcode, stop reading

            var size = OperandSize(op.OperandType, il, i);
            // Only these operand kinds carry a member token; the others are skipped by size.
            if (op.OperandType is OperandType.InlineField or OperandType.InlineMethod
                or OperandType.InlineTok) {
                // Resolve returns null when the token cannot be resolved, and a null member needs
                // nothing.
                var member = Resolve(m.Module, BitConverter.ToInt32(il, i), typeArgs, methodArgs);
                var why = NeedsPlayer(member);
                if (why != null) return $"{why} in {m.DeclaringType?.Name}.{m.Name}";

                if (depth < MaxDepth && member is MethodBase callee) {
                    foreach (var next in Followed(callee, itemType)) {
                        var found = Scan(next, itemType, depth + 1, visited);
                        if (found != null) return found;
                    }
                }
            }
            // Moves past the operand; a switch operand is 4 bytes of count plus 4 per target, so 3
            // targets are 16 bytes.
            i += size;
        }
        return null;
    }

    /// <summary>What a single field or method needs, by name, or null.</summary>
    private static string NeedsPlayer(MemberInfo member) {
        if (member is FieldInfo f) {
            // playerHeldBy is matched on any GrabbableObject subclass, since the field is
            // inherited.
            if (f.Name == "playerHeldBy" && typeof(GrabbableObject).IsAssignableFrom(f.DeclaringType))
                return "playerHeldBy";
            if (f.DeclaringType == typeof(GameNetworkManager) && f.Name == "localPlayerController")
                return "the local player";
            if (f.DeclaringType == typeof(PlayerControllerB)) return $"player.{f.Name}";
        } else if (member is MethodBase c && c.DeclaringType == typeof(PlayerControllerB)) {
            return $"player.{c.Name}";
        }
        return null;
    }

    /// <summary>
    /// What to read next when an item's code calls something: item methods are
    /// followed down to the class they really run in (a call through the base
    /// type can land in the item's own override), and so are the parts a
    /// C#/VB/F# compiler puts in another type - the body of an iterator,
    /// anonymous, or lambda method - since nothing can call those directly.
    /// </summary>
    private static IEnumerable<MethodBase> Followed(MethodBase callee, Type itemType) {
        var t = callee.DeclaringType;
        if (t == null) yield break;
        if (IsItemClass(t, itemType)) {
            // A virtual call declared on a base class is replaced by the item type's own method
            // with the same parameters, when one is found.
            if (callee is MethodInfo mi && mi.IsVirtual && t != itemType) {
                var actual = itemType.GetMethod(mi.Name,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                    null, mi.GetParameters().Select(p => p.ParameterType).ToArray(), null);
                if (actual != null) {
                    yield return actual;
                    yield break;
                }
            }
            yield return callee;
        } else if (IsNestedInItemClass(t, itemType)) {
            yield return callee;
            // Creating a compiler-made nested object means its MoveNext holds the real body, as
            // for an iterator.
            if (callee is ConstructorInfo) {
                var next = t.GetMethod("MoveNext",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (next != null) yield return next;
            }
        }
    }

    /// <summary>A game item: derives from GrabbableObject and is the type itself or a base of it.</summary>
    private static bool IsItemClass(Type t, Type itemType)
        => t != typeof(GrabbableObject) && typeof(GrabbableObject).IsAssignableFrom(t)
            && t.IsAssignableFrom(itemType);

    /// <summary>A compiler-made type whose code belongs to an item class, nested at any depth (where iterators sit).</summary>
    private static bool IsNestedInItemClass(Type t, Type itemType) {
        for (var outer = t.DeclaringType; outer != null; outer = outer.DeclaringType) {
            if (IsItemClass(outer, itemType)) return true;
        }
        return false;
    }

    // Metadata can point at parts of an assembly this mod cannot resolve; that
    // must not lose the whole check.
    private static MemberInfo Resolve(Module module, int token, Type[] typeArgs, Type[] methodArgs) {
        try { return module.ResolveMember(token, typeArgs, methodArgs); } catch { return null; }
    }

    /// <summary>
    /// Bytes after the opcode for each operand kind; a wrong size would misread every later
    /// instruction.
    /// </summary>
    private static int OperandSize(OperandType type, byte[] il, int at) => type switch {
        OperandType.InlineNone => 0,
        OperandType.ShortInlineBrTarget or OperandType.ShortInlineI or OperandType.ShortInlineVar =>
            1,
        OperandType.InlineVar => 2,
        OperandType.InlineI8 or OperandType.InlineR => 8,
        OperandType.InlineSwitch => 4 + 4 * BitConverter.ToInt32(il, at),
        // i, string, branch, method, field, type, sig, token: all 4 bytes
        _ => 4,
    };
}
