using System;
using System.Collections.Generic;

namespace BestiaryRedux.Enemies.HoarderBug;

// The bugs that belong to a nest.
public interface INestBugs<TBug> where TBug : class
{
    IEnumerable<TBug> Bugs();
    bool AtNest(TBug bug);
    bool Carrying(TBug bug);
    bool Busy(TBug bug);
    /// <summary>
    /// Entrance is given as an index.
    /// </summary>
    void Enter(TBug bug, int entrance);
    /// <summary>
    /// angry marks an exit made in anger.
    /// </summary>
    void Exit(TBug bug, int entrance, bool angry);
    void Leave(TBug bug);
    /// <summary>
    /// Holds the given bug back as the guard.
    /// </summary>
    void Hold(TBug guard);
}

// Saved values of a nest, by key.
public interface INestChunkSave
{
    IEnumerable<string> Keys { get; }
    bool TryGet(string key, out string value);
    void Set(string key, string value);
    void Remove(string key);
}

// What a nest needs to know about the items and bugs around it.
public interface INestWorld<TItem, TBug> where TItem : class where TBug : class
{
    bool Gone(TItem item);
    bool Busy(TItem item);
    /// <summary>
    /// An item can be held by a player or by a bug, and each is asked separately.
    /// </summary>
    bool HeldByPlayer(TItem item);
    bool HeldByBug(TItem item);
    void Hide(TItem item);
    void Show(TItem item);
    string Name(TItem item);
    IEnumerable<TBug> Bugs();
    TItem Target(TBug bug);
    void ClearTarget(TBug bug);
    bool HoldsGone(TBug bug);
    void LetGo(TBug bug);
    /// <summary>
    /// Returns how many items were forgotten.
    /// </summary>
    int ForgetGone();
    bool Storable(TItem item);
    void Refuse(TItem item);
    /// <summary>
    /// Returns a description of why the item can't be stored.
    /// </summary>
    string Check(TItem item);
    void Failed(TItem item, string what, Exception e);
}

public enum NestStoreResult
{
    Stored,
    /// <summary>
    /// NotYet is a try to come back to later, unlike Refused and Failed.
    /// </summary>
    NotYet,
    Gone,
    Refused,
    Failed,
}
