/*
 * Adds a return-item hint line to the hover text of cooking stations, fireplaces, fermenters,
 * turrets, switches and the smelter's add-ore hover. Each patched method gets two hooks. A
 * transpiler routes every `Localize(string)` call inside it through `LocalizeWithReturnHint`,
 * which inserts the hint with raw `$` tokens just before that call localizes the text. A
 * last-priority postfix then checks the finished, localized result and inserts a localized hint
 * only if the localized key combination is not already there. `StationReturn.TryGetReturnableItem`
 * decides in both paths whether a hint is shown and names the item.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace StationItemReturn
{
    // Adds the return combination after the Use line before the base class localizes its hover text,
    // so that the translation lookup sees and replaces the whole generated text in one operation.
    internal static class HoverHints
    {
        /// <summary>
        /// Raw token searched for in unlocalized text; the hint is placed on the line after the
        /// first occurrence.
        /// </summary>
        private const string UseKey = "$KEY_Use";
        private const string ReturnKeyCombination = "$KEY_AltPlace + $KEY_Use";
        /// <summary>
        /// Resolves only the single-string overload. If either lookup returns null, the transpiler
        /// leaves the method body untouched and only the postfix adds the hint.
        /// </summary>
        private static readonly MethodInfo LocalizeMethod = AccessTools.Method(typeof(Localization), nameof(Localization.Localize), new[] { typeof(string) });
        /// <summary>
        /// The parameter order matches the evaluation stack at a redirected call: the
        /// `Localization` instance, the text, then the source pushed by the injected `Ldarg_0`.
        /// </summary>
        private static readonly MethodInfo LocalizeWithReturnHintMethod = AccessTools.Method(typeof(HoverHints), nameof(LocalizeWithReturnHint), new[] { typeof(Localization), typeof(string), typeof(object) });

        /// <summary>
        /// The key combination is ReturnKeyCombination, because both duplicate checks search for
        /// that text.
        /// </summary>
        private static string BuildReturnHint(string sharedName) => "[<color=yellow><b>" + ReturnKeyCombination + "</b></color>] $hud_remove (<color=#add8e6ff>" + sharedName + "</color>)";

        /// <summary>
        /// Example: "A\n[$KEY_Use] go\nB" becomes "A\n[$KEY_Use] go\nHINT\nB". Blank text or an
        /// empty hint comes back unchanged.
        /// </summary>
        private static string InsertAfterFirstUseLine(string text, string hint, bool appendWhenUseIsMissing)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrEmpty(hint))
                return text;

            int useIndex = text.IndexOf(UseKey, StringComparison.Ordinal);
            if (useIndex < 0)
                // The fermenter's raw text sometimes omits the use line, so the return hint appends there.
                return appendWhenUseIsMissing ? text + "\n" + hint : text;

            // When the Use token sits on the last line, there is no newline after it, so the hint
            // is appended on a new line at the end.
            int lineEnd = text.IndexOf('\n', useIndex);
            if (lineEnd < 0)
                return text + "\n" + hint;

            return text.Insert(lineEnd + 1, hint + "\n");
        }

        private static string AddRawReturnHint(string text, object source)
        {
            // The raw-combination check stops a second hint when the patched method calls
            // `Localize` more than once, or when the text already holds a hint.
            if (!StationReturn.TryGetReturnableItem(source, out string itemName) || string.IsNullOrEmpty(itemName) || text.IndexOf(ReturnKeyCombination, StringComparison.Ordinal) >= 0)
                return text;

            return InsertAfterFirstUseLine(text, BuildReturnHint(itemName), source is Fermenter);
        }

        /// <summary>
        /// Stands in for the instance call `localization.Localize(text)`. Its result replaces the
        /// original return value, so code after the call is unaffected.
        /// </summary>
        private static string LocalizeWithReturnHint(Localization localization, string text, object source) => localization.Localize(AddRawReturnHint(text, source));

        /// <summary>
        /// Postfix path. It works on already localized text, so it compares against localized forms
        /// of the combination and the Use key instead of raw tokens.
        /// </summary>
        private static string AddLocalizedReturnHint(string text, object source)
        {
            if (string.IsNullOrWhiteSpace(text) || !StationReturn.TryGetReturnableItem(source, out string itemName) || string.IsNullOrEmpty(itemName))
                return text;

            string localizedCombination = Localization.instance.Localize(ReturnKeyCombination);
            // An empty localized combination skips this duplicate check rather than matching
            // everywhere.
            if (!string.IsNullOrEmpty(localizedCombination) && text.IndexOf(localizedCombination, StringComparison.Ordinal) >= 0)
                return text;

            string localizedUse = Localization.instance.Localize(UseKey);
            // Looks for the Use key in the same bracket, color and bold markup that
            // `BuildReturnHint` produces.
            string useTag = "[<color=yellow><b>" + localizedUse + "</b></color>]";
            string hint = Localization.instance.Localize(BuildReturnHint(itemName));

            int useIndex = text.IndexOf(useTag, StringComparison.Ordinal);
            if (useIndex < 0)
                // Some Fermenter hover implementations omit the use line, so the return hint remains visible.
                return source is Fermenter ? text + "\n" + hint : text;

            int lineEnd = text.IndexOf('\n', useIndex);
            if (lineEnd < 0)
                return text + "\n" + hint;

            return text.Insert(lineEnd + 1, hint + "\n");
        }

        /// <summary>
        /// For each matching call, an `Ldarg_0` is inserted first and the call is retargeted. This
        /// leaves the stack as [localization, text, this] for the three-argument static wrapper,
        /// which returns a string just as `Localize` did.
        /// </summary>
        private static IEnumerable<CodeInstruction> InjectRawReturnHint(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (LocalizeMethod != null && LocalizeWithReturnHintMethod != null && instruction.Calls(LocalizeMethod))
                {
                    // Pass the patched station as an extra argument and redirect the Localize call to the hint-adding wrapper.
                    var loadSource = new CodeInstruction(OpCodes.Ldarg_0);
                    // Branches that targeted the original call must now land on the inserted load.
                    // Otherwise they would skip pushing the source and leave the stack short by
                    // one argument.
                    loadSource.labels.AddRange(instruction.labels);
                    instruction.labels.Clear();
                    yield return loadSource;
                    // The target is static, so a `Callvirt` on the instance method is replaced
                    // with a plain `Call`.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = LocalizeWithReturnHintMethod;
                }
                yield return instruction;
            }
        }

        [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.GetHoverText))]
        private static class CookingStation_GetHoverText_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            /// <summary>
            /// Runs after the listed plugin's patches and at last priority, so it sees the final
            /// text and only adds a hint when none survived.
            /// </summary>
            [HarmonyAfter("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CookingStation __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }

        [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
        private static class Fireplace_GetHoverText_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            [HarmonyAfter("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Fireplace __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }

        /// <summary>
        /// For smelters, only the add-ore hover is patched, so the hint appears on that interaction
        /// point.
        /// </summary>
        [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddOre))]
        private static class Smelter_OnHoverAddOre_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            [HarmonyAfter("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Smelter __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }

        [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.GetHoverText))]
        private static class Fermenter_GetHoverText_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            /// <summary>
            /// Unlike the other stations, this postfix is ordered before the listed plugin, so that
            /// plugin receives fermenter text that already contains the hint.
            /// </summary>
            [HarmonyBefore("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Fermenter __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }

        [HarmonyPatch(typeof(Turret), nameof(Turret.GetHoverText))]
        private static class Turret_GetHoverText_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            [HarmonyAfter("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Turret __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }

        /// <summary>
        /// The `Switch` instance itself is passed as the source. `TryGetReturnableItem` decides
        /// whether it maps to a returnable item.
        /// </summary>
        [HarmonyPatch(typeof(Switch), nameof(Switch.GetHoverText))]
        private static class Switch_GetHoverText_AddReturnHint
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => InjectRawReturnHint(instructions);

            [HarmonyAfter("welderel.MyLittleUI")]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Switch __instance, ref string __result) => __result = AddLocalizedReturnHint(__result, __instance);
        }
    }
}
