// Stand-in for the game's own classes: grabbable objects, items, valuables, extraction and the
// prefab references of the catalogues. Plain small classes with just what the plug-in uses.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Points at a prefab registered under ResourcePath; Bundle is set for a mod's asset bundle.</summary>
public class PrefabRef
{
    public string ResourcePath;
    public AssetBundle Bundle;

    public GameObject Prefab => Resources.Load<GameObject>(ResourcePath);
    public bool IsValid() => !string.IsNullOrEmpty(ResourcePath) && Prefab != null;
}

public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PlayerAvatar lastPlayerGrabbing;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    void Awake()
    {
        playerGrabbing = new List<PhysGrabber>();   // a copy must not share its prefab's list
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)] public void GrabStarted(PhysGrabber player) => Hold(player);

    /// <summary>How the master client hears that another client's grabber took this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabStartedRPC(int photonViewID, PhotonMessageInfo info)
    {
        var view = PhotonView.Find(photonViewID);
        Hold(view != null ? view.GetComponent<PhysGrabber>() : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabEnded(PhysGrabber player)
    {
        if (player == null) return;
        playerGrabbing.Remove(player);
        if (player.grabbedObject != this) return;
        player.grabbed = false;
        player.grabbedObject = null;
    }

    void Hold(PhysGrabber player)
    {
        if (player == null) return;
        if (player.grabbedObject != null && player.grabbedObject != this) player.grabbedObject.playerGrabbing.Remove(player);
        if (!playerGrabbing.Contains(player)) playerGrabbing.Add(player);
        lastPlayerGrabbing = player.playerAvatar;
        player.grabbed = true;
        player.grabbedObject = this;
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool isValuable;
    public bool destroyedWithEffects;

    /// <summary>Breaks the object; it goes at the end of the frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObjectRPC(bool effects) { destroyedWithEffects = effects; Destroy(gameObject); }
}

public class ItemGun : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public int shots;

    [MethodImpl(MethodImplOptions.NoInlining)] public void ShootRPC() => shots++;
}

public class Item : ScriptableObject
{
    public string itemName;
    public PrefabRef prefab;
}

/// <summary>An item in the level; it reports itself as spawned on its first frame.</summary>
public class ItemAttributes : MonoBehaviour
{
    public Item item;

    void Start() { if (ItemManager.instance != null) ItemManager.instance.AddSpawnedItem(this); }
}

public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;
    public List<ItemAttributes> spawnedItems = new List<ItemAttributes>();
    void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddSpawnedItem(ItemAttributes item)
    {
        if (item != null && !spawnedItems.Contains(item)) spawnedItems.Add(item);
    }
}

public class ValuableObject : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public float dollarValueCurrent, dollarValueOriginal;
    public float valueMin = 100f, valueMax = 1000f;

    void Awake() { if (ValuableDirector.instance != null && !ValuableDirector.instance.valuableList.Contains(this)) ValuableDirector.instance.valuableList.Add(this); }

    /// <summary>Picks a whole value in the valuable's range.</summary>
    public void DollarValueSetLogic() => DollarValueSetRPC(Mathf.Round(Random.Range(valueMin, valueMax)));

    public void DollarValueSetRPC(float value) => dollarValueOriginal = dollarValueCurrent = value;
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public List<ValuableObject> valuableList = new List<ValuableObject>();
    void Awake() => instance = this;
}

public class ExtractionPoint : MonoBehaviour
{
    public bool unlocked;
    public List<ValuableObject> haulList = new List<ValuableObject>();

    /// <summary>Takes the first valuable in the haul, adds its value to the round's haul and destroys it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        haulList.RemoveAll(v => v == null);
        if (haulList.Count == 0) return;
        var first = haulList[0];
        haulList.RemoveAt(0);
        if (RoundDirector.instance != null) RoundDirector.instance.currentHaul += Mathf.RoundToInt(first.dollarValueCurrent);
        Destroy(first.gameObject);
    }
}
