// Stand-in for the game (the host program): a plain stand-in doing the game's part so the mod's code runs; not the game's code.
using System.Runtime.CompilerServices;
using UnityEngine;

// Sits with a character's animator; each frame the game sets the animation's pace back to normal.
public partial class CharacterAnimEvent : MonoBehaviour
{
    private Animator m_animator;
    private Character m_character;

    private void Awake()
    {
        m_animator = GetComponent<Animator>();
        m_character = GetComponentInParent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float dt)
    {
        if (m_animator == null || m_character == null) return;
        m_animator.speed = 1f;
    }
}
