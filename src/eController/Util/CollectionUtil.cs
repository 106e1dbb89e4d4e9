/*
 * Compares a current and a target collection by key and reports the difference through callbacks:
 * every removal first, then every addition. The convenience overloads all forward to DiffByKey or
 * DiffByKeyAsync, passing an identity selector for whichever side is compared as is. Each diff
 * returns true only when at least one item was added or removed. The IEnumerable overload of
 * DiffByKey also reports kept items through onUnchanged and, because it builds dictionaries,
 * rejects duplicate keys instead of collapsing them.
 */
using System.Collections.Concurrent;

namespace eController.Util;

internal static class CollectionUtil
{
    /// <summary>
    /// Items are compared by themselves under the type's default equality.
    /// </summary>
    public static bool Diff<T>(IReadOnlyCollection<T> current, IReadOnlyCollection<T> target, Action<T> onAdd, Action<T> onRemove)
        => DiffByKey(current, target, onAdd, onRemove, static x => x, static x => x);

    public static bool Diff<T, K>(IReadOnlyCollection<T> current, IReadOnlyCollection<T> target, Action<T> onAdd, Action<T> onRemove, Func<T, K> keySelector)
        => DiffByKey(current, target, onAdd, onRemove, keySelector, keySelector);

    /// <summary>
    /// Current items act as their own keys, and each target item is projected into a TCurrent to
    /// match them.
    /// </summary>
    public static bool DiffByCurrent<TCurrent, TTarget>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target, Action<TTarget> onAdd, Action<TCurrent> onRemove, Func<TTarget, TCurrent> targetKeySelector)
        => DiffByKey(current, target, onAdd, onRemove, static x => x, targetKeySelector);

    public static bool DiffByTarget<TCurrent, TTarget>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target, Action<TTarget> onAdd, Action<TCurrent> onRemove, Func<TCurrent, TTarget> currentKeySelector)
        => DiffByKey(current, target, onAdd, onRemove, currentKeySelector, static x => x);

    /// <summary>
    /// ExceptBy yields distinct keys, so duplicates collapse: current [a, b, b] against target [b,
    /// c] removes only a, adds only c, and returns true.
    /// </summary>
    public static bool DiffByKey<TCurrent, TTarget, TCompare>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target, Action<TTarget> onAdd, Action<TCurrent> onRemove, Func<TCurrent, TCompare> currentKeySelector, Func<TTarget, TCompare> targetKeySelector)
    {
        // A null collection counts as empty, so null against null calls nothing and returns false.
        current ??= [];
        target ??= [];

        // Both lists are materialized before any callback runs, so callbacks may change the source
        // collections without affecting this diff.
        var itemToRemove = current
            .ExceptBy(target.Select(targetKeySelector), currentKeySelector)
            .ToArray();

        var itemToAdd = target
            .ExceptBy(current.Select(currentKeySelector), targetKeySelector)
            .ToArray();

        foreach (var item in itemToRemove)
        {
            onRemove(item);
        }

        foreach (var item in itemToAdd)
        {
            onAdd(item);
        }

        return itemToRemove.Length > 0 || itemToAdd.Length > 0;
    }

    /// <summary>
    /// Unlike the overload above, ToDictionary throws on duplicate or null keys, and onUnchanged
    /// receives the current item, not its target counterpart.
    /// </summary>
    public static bool DiffByKey<TCurrent, TTarget, TCompare>(IEnumerable<TCurrent> current, IEnumerable<TTarget> target,
        Action<TTarget> onAdd, Action<TCurrent> onRemove,
        Action<TCurrent> onUnchanged,
        Func<TCurrent, TCompare> currentKeySelector, Func<TTarget, TCompare> targetKeySelector)
    {
        current ??= [];
        target ??= [];

        var currentByKey = current.ToDictionary(x => currentKeySelector(x));
        var targetByKey = target.ToDictionary(x => targetKeySelector(x));

        // Each current entry is tagged once with whether its key is in the target, and that tag
        // drives both the removal pass and the unchanged pass.
        var currentWithMark = currentByKey
            .Select(x => (Current: x, IsTargetContains: targetByKey.ContainsKey(x.Key)))
            .ToArray();

        // This query is lazy and runs during the add loop, but it reads only the two local
        // dictionaries, which the callbacks cannot reach.
        var newItemToAdd = targetByKey.Where(x => !currentByKey.ContainsKey(x.Key));

        var modified = false;

        foreach (var (currentItem, isTargetContains) in currentWithMark)
        {
            if (isTargetContains)
            {
                continue;
            }

            modified = true;
            onRemove(currentItem.Value);
        }

        foreach (var newItem in newItemToAdd)
        {
            modified = true;
            onAdd(newItem.Value);
        }

        // Kept items are reported only after all removals and additions have run.
        foreach (var (currentItem, isTargetContains) in currentWithMark)
        {
            if (!isTargetContains)
            {
                continue;
            }

            onUnchanged(currentItem.Value);
        }

        // onUnchanged calls never set modified, so a diff with only kept items returns false.
        return modified;
    }

    /// <summary>
    /// Joins the items with the separator, e.g. ["a", "b"] with "," gives "a,b".
    /// </summary>
    public static string Join(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    public static ValueTask<bool> DiffAsync<T>(IReadOnlyCollection<T> current, IReadOnlyCollection<T> target, Func<T, ValueTask> onAdd, Func<T, ValueTask> onRemove)
        => DiffByKeyAsync(current, target, onAdd, onRemove, static x => x, static x => x);

    public static ValueTask<bool> DiffAsync<T, K>(IReadOnlyCollection<T> current, IReadOnlyCollection<T> target, Func<T, ValueTask> onAdd, Func<T, ValueTask> onRemove, Func<T, K> keySelector)
        => DiffByKeyAsync(current, target, onAdd, onRemove, keySelector, keySelector);

    public static ValueTask<bool> DiffByCurrentAsync<TCurrent, TTarget>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target, Func<TTarget, ValueTask> onAdd, Func<TCurrent, ValueTask> onRemove, Func<TTarget, TCurrent> targetKeySelector)
        => DiffByKeyAsync(current, target, onAdd, onRemove, static x => x, targetKeySelector);

    public static ValueTask<bool> DiffByTargetAsync<TCurrent, TTarget>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target, Func<TTarget, ValueTask> onAdd, Func<TCurrent, ValueTask> onRemove, Func<TCurrent, TTarget> currentKeySelector)
        => DiffByKeyAsync(current, target, onAdd, onRemove, currentKeySelector, static x => x);

    /// <summary>
    /// Each callback is awaited before the next starts, so removals and additions run one at a
    /// time, in the same order as the synchronous version.
    /// </summary>
    public static async ValueTask<bool> DiffByKeyAsync<TCurrent, TTarget, TCompare>(IReadOnlyCollection<TCurrent> current, IReadOnlyCollection<TTarget> target,
        Func<TTarget, ValueTask> onAdd, Func<TCurrent, ValueTask> onRemove,
        Func<TCurrent, TCompare> currentKeySelector, Func<TTarget, TCompare> targetKeySelector)
    {
        current ??= [];
        target ??= [];

        var itemToRemove = current
            .ExceptBy(target.Select(targetKeySelector), currentKeySelector)
            .ToArray();

        var itemToAdd = target
            .ExceptBy(current.Select(currentKeySelector), targetKeySelector)
            .ToArray();

        foreach (var item in itemToRemove)
        {
            await onRemove(item);
        }

        foreach (var item in itemToAdd)
        {
            await onAdd(item);
        }

        return itemToRemove.Length > 0 || itemToAdd.Length > 0;
    }
}
