// Stand-in for the game's PhysGrabber, PhysGrabObject, PhysGrabObjectImpactDetector, PhysGrabCart and PhysGrabHinge (Assembly-CSharp).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public Transform grabbedObjectTransform;
    public float grabStrength = 1f, throwStrength = 1f, grabRange = 4f;

    void Awake() { photonView = GetComponent<PhotonView>(); playerAvatar = GetComponent<PlayerAvatar>(); }
    void Start() { if (playerAvatar != null && playerAvatar.isLocal) instance = this; }

    /// <summary>Interact on a held item switches it on (upgrades, guns).</summary>
    void Update()
    {
        if (grabbed && grabbedPhysGrabObject == null) ReleaseObject(0);
        if (grabbed && playerAvatar != null && playerAvatar.isLocal && SemiFunc.InputDown(InputKey.Interact))
            grabbedPhysGrabObject.GetComponent<ItemToggle>()?.ToggleItem(true, playerAvatar.photonView.ViewID);
    }

    /// <summary>Takes hold of an object.</summary>
    public void GrabStart(PhysGrabObject obj)
    {
        if (grabbed) ReleaseObject(grabbedPhysGrabObject != null && grabbedPhysGrabObject.photonView != null ? grabbedPhysGrabObject.photonView.ViewID : 0);
        grabbed = true;
        grabbedPhysGrabObject = obj;
        grabbedObjectTransform = obj.transform;
        if (!obj.playerGrabbing.Contains(this)) obj.playerGrabbing.Add(this);
    }

    public void ReleaseObject(int photonViewID, float _disableTimer = 0.1f)
    {
        if (grabbedPhysGrabObject != null) grabbedPhysGrabObject.playerGrabbing.Remove(this);
        grabbed = false;
        grabbedPhysGrabObject = null;
        grabbedObjectTransform = null;
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public PhotonView photonView;
    public Rigidbody rb;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public PhysGrabObjectImpactDetector impactDetector;
    public RoomVolumeCheck roomVolumeCheck;
    public float massOriginal = 1f, overrideMassTimer, overrideDragTimer, overrideAngularDragTimer, indestructibleTimer, zeroGravityTimer;
    public bool dead;

    void Awake()
    {
        photonView = GetComponent<PhotonView>() ?? gameObject.AddComponent<PhotonView>();
        rb = GetComponent<Rigidbody>() ?? gameObject.AddComponent<Rigidbody>();
        impactDetector = GetComponent<PhysGrabObjectImpactDetector>() ?? gameObject.AddComponent<PhysGrabObjectImpactDetector>();
        roomVolumeCheck = GetComponent<RoomVolumeCheck>() ?? gameObject.AddComponent<RoomVolumeCheck>();
        massOriginal = rb.mass;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        if (overrideMassTimer > 0f && (overrideMassTimer -= dt) <= 0f) rb.mass = massOriginal;
        overrideDragTimer -= dt; overrideAngularDragTimer -= dt; indestructibleTimer -= dt; zeroGravityTimer -= dt;
        rb.useGravity = zeroGravityTimer <= 0f;
    }

    public void OverrideMass(float value, float time = 0.1f) { rb.mass = value; overrideMassTimer = time; }
    public void OverrideDrag(float value, float time = 0.1f) { overrideDragTimer = time; }
    public void OverrideAngularDrag(float value, float time = 0.1f) { overrideAngularDragTimer = time; }
    public void OverrideIndestructible(float time = 0.1f) { indestructibleTimer = time; }
    public void OverrideZeroGravity(float time = 0.1f) { zeroGravityTimer = time; }
    public void Teleport(Vector3 position, Quaternion rotation) { transform.position = position; transform.rotation = rotation; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyPhysGrabObject()
    {
        dead = true;
        foreach (var g in playerGrabbing.ToArray()) g.ReleaseObject(photonView.ViewID);
        Destroy(gameObject);
    }
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public bool inCart, destroyDisable, isValuable;
    public PhysGrabCart currentCart;

    /// <summary>A hit breaks off value; a valuable worth nothing is destroyed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break(float valueLost, Vector3 contactPoint, int breakLevel, bool _loseValue = true)
    {
        var v = GetComponent<ValuableObject>();
        if (v == null || !_loseValue || valueLost <= 0f) return;
        v.dollarValueCurrent = Mathf.Max(0f, v.dollarValueCurrent - valueLost);
        if (v.dollarValueCurrent <= 0f) DestroyObject();
    }

    /// <summary>A collision of a force: from 50, 150 and 300 on a light, medium and heavy break, a valuable losing 1%, 5% and 15% of its
    /// first value; nothing breaks while the object is indestructible.</summary>
    public void Impact(float force, Vector3 contactPoint)
    {
        int level = force >= 300f ? 3 : force >= 150f ? 2 : force >= 50f ? 1 : 0;
        var v = GetComponent<ValuableObject>();
        if (level > 0 && v != null && GetComponent<PhysGrabObject>()?.indestructibleTimer <= 0f) Break(v.dollarValueOriginal * new[] { 0f, 0.01f, 0.05f, 0.15f }[level], contactPoint, level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyObject(bool effects = true) => GetComponent<PhysGrabObject>()?.DestroyPhysGrabObject();
}

public class PhysGrabCart : MonoBehaviour
{
    public enum State { Locked, Dragged, Handled }
    public State currentState;
    public PhysGrabObject physGrabObject;
    public Rigidbody rb;
    public Transform inCart;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int itemsInCartCount;
    public List<Collider> capsuleColliders = new List<Collider>();
    public PhysicsMaterial physMaterialNormal, physMaterialSlippery, physMaterialALilSlippery;

    void Awake() { physGrabObject = GetComponent<PhysGrabObject>() ?? gameObject.AddComponent<PhysGrabObject>(); rb = physGrabObject.rb; inCart = transform; }
    /// <summary>The objects within the cart's basket (1.5 m) are in the cart.</summary>
    void FixedUpdate()
    {
        itemsInCart.Clear();
        foreach (var o in FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
        {
            bool inside = o != physGrabObject && Vector3.Distance(o.transform.position, transform.position) <= 1.5f;
            if (inside) itemsInCart.Add(o);
            if (o.impactDetector != null) { o.impactDetector.inCart = inside; o.impactDetector.currentCart = inside ? this : null; }
        }
        itemsInCartCount = itemsInCart.Count;
        currentState = physGrabObject.playerGrabbing.Count > 0 ? State.Dragged : State.Locked;
        if (currentState != State.Locked) CartSteer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void CartSteer() { }
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool closed = true, broken;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyHinge() { broken = true; Destroy(gameObject); }
}
