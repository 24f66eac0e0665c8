// Stand-in for the game's own classes (Assembly-CSharp) and the Photon types it uses, which are not
// on this machine: only the members that the plugin's patches target and that the example and the
// tests call. Patch targets are kept from inlining so that every call reaches the patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class GM_ArmsRace : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartGame()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoStartGame()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PointOver()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RoundOver()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameOver()
    {
    }
}

public class CardChoice : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartPick()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DonePicking()
    {
    }
}

public class CharacterData : MonoBehaviour
{
    public bool dead;
}

public class Player : MonoBehaviour
{
    public CharacterData data;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FullReset()
    {
        data.dead = false;
    }
}

public class NetworkPhysicsObject : MonoBehaviour
{
    public PhotonView photonView;
    public ContactPoint2D? lastContact;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter2D(Collision2D collision)
    {
        lastContact = collision.contacts[0];
    }
}

/// <summary>
/// The intro video: each Update plays a frame, and Skip ends it.
/// </summary>
public class SkipIntro : MonoBehaviour
{
    public int framesPlayed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        framesPlayed = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        framesPlayed++;
    }

    private void Skip()
    {
        gameObject.SetActive(false);
    }
}

public class MainMenuHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

namespace Photon.Pun
{
    public class PhotonView : MonoBehaviour
    {
    }
}

namespace Photon.Pun.Simple
{
    public class ContactTrigger : MonoBehaviour
    {
        /// <summary>
        /// The ContactTrigger subclasses in the given assembly.
        /// </summary>
        public static List<Type> FindDerivedTypesFromAssembly(Assembly assembly)
        {
            return assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(ContactTrigger))).ToList();
        }
    }
}
