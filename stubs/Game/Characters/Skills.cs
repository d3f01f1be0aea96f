// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Collections.Generic;
using UnityEngine;

// A player's skills: each rises with use, a level per whole point gathered.
public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None,
        Spears,
        Axes,
    }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;

    public void RaiseSkill(SkillType skill, float value = 1f)
    {
        if (skill == SkillType.None || value <= 0f) return;
        float before = GetSkillLevel(skill);
        float after = before + value;
        m_levels[skill] = after;
        if (Mathf.FloorToInt(after) > Mathf.FloorToInt(before))
        {
            Character owner = GetComponent<Character>();
            WorldLog.Report($"{(owner != null ? owner.m_name : name)} skill {skill} rose to {Mathf.FloorToInt(after)}");
        }
    }
}
