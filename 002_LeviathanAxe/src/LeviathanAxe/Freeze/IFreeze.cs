/*
 * Contract for freezing a character: check it can be frozen, begin for a duration, hold, end,
 * forget.
 */
using UnityEngine;

namespace LeviathanAxe.Freeze;

public interface IFreeze
{
    bool CanFreeze(Character character);
    void Begin(Character character, float duration);
    void Hold(Character character);
    void End(Character character);
    void Forget(Character character);
}
