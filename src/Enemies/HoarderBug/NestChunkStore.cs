/*
 * Keeps nest chunk records in a key-value save under numbered keys, issuing ids from a counter key
 * and dropping records not listed as alive.
 */
using System.Collections.Generic;
using System.Linq;

namespace BestiaryRedux.Enemies.HoarderBug;

public sealed class NestChunkStore
{
    private const string Prefix = "nest_chunk_";
    private const string NextKey = "nest_chunk_next";

    private readonly INestChunkSave save;

    public NestChunkStore(INestChunkSave save)
    {
        this.save = save;
    }

    /// <summary>
    /// Suffixes that fail to parse or are not positive become 0 and are dropped.
    /// </summary>
    public IEnumerable<int> Ids => save.Keys
        .Where(k => k.StartsWith(Prefix) && k != NextKey)
        .Select(k => int.TryParse(k.Substring(Prefix.Length), out int id) ? id : 0)
        .Where(id => id > 0);

    public int Add(NestChunkData data)
    {
        int id = save.TryGet(NextKey, out string next) && int.TryParse(next, out int n) && n > 0 ? n : 1;
        while (save.TryGet(Prefix + id, out _)) id++;
        save.Set(NextKey, (id + 1).ToString());
        save.Set(Prefix + id, data.Encode());
        return id;
    }

    public bool TryGet(int id, out NestChunkData data)
    {
        data = new NestChunkData();
        return id > 0
            && save.TryGet(Prefix + id, out string value)
            && NestChunkData.TryDecode(value, out data);
    }

    public bool Remove(int id)
    {
        if (!save.TryGet(Prefix + id, out _)) return false;
        save.Remove(Prefix + id);
        return true;
    }

    public int Keep(ICollection<int> alive)
    {
        // Listed first so keys aren't removed while Ids is still enumerating them.
        List<int> drop = Ids.Where(id => !alive.Contains(id)).ToList();
        foreach (int id in drop) save.Remove(Prefix + id);
        return drop.Count;
    }
}
