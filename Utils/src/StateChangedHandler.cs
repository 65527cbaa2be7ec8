/*
 * Defines a callback reporting a description, a TCmdResult state and an optional phase defaulting
 * to -1.
 */
namespace Utils;

public delegate void StateChangedHandler(string description, TCmdResult state, int phase = -1);
