namespace DralaNia.Copier.Core;

/// <summary>
/// Lifecycle states of the copier, from stopped to active, paused or error.
/// </summary>
public enum CopierState { Stopped, Active, Paused, Error }
