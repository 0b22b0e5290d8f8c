/*
 * Stand-in for the game's own classes that the add-on reads: Character with its data and ragdoll,
 * the game's revive RPC, HelperFunctions.terrainMapMask and CursorHandler, which locks and hides
 * the cursor every frame as the game does while playing. A character's body is its transform, so
 * all of its positions are transform.position.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public enum BodypartType
{
    Torso,
}

public class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public Vector3 lookDirection;
}

public class CharacterRagdoll
{
    /// <summary>Holds Torso once the body is ready.</summary>
    public Dictionary<BodypartType, Transform> partDict = new Dictionary<BodypartType, Transform>();
}

public class CharacterRefs
{
    public CharacterRagdoll ragdoll = new CharacterRagdoll();
}

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool IsPlayerControlled;
    public bool IsGhost;

    public PhotonView photonView => GetComponent<PhotonView>();
    public Vector3 Center => transform.position;
    public Vector3 VirtualCenter => transform.position;

    public Vector3 GetSpectatePosition() => transform.position;

    /// <summary>The game's revive, reached by RPC: the character is up again at position.</summary>
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int index)
    {
        data.dead = false;
        data.passedOut = false;
        data.fullyPassedOut = false;
        transform.position = position;
    }
}

public static class HelperFunctions
{
    public static LayerMask terrainMapMask = LayerMask.GetMask("Terrain", "Map");
}

public class CursorHandler : MonoBehaviour
{
    private void Update()
    {
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
