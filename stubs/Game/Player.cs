// Stand-in for the game: characters, the local player (input, attack, piece placement) and the HUD message line.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType { Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    /// <summary>
    /// The game's MessageHud draws the text on screen; this stub only writes it to the console and
    /// ignores the message type.
    /// </summary>
    public void ShowMessage(MessageType type, string text) { System.Console.WriteLine("HUD: " + text); }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public bool IsDead() { return m_health <= 0f; }
    // Only the local player's messages reach the HUD.
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }
}

public class Humanoid : Character
{
    public float m_stamina = 100f;
    // Set by the host for a strike at an exact point (e.g. a hole's wall); cleared by the attack.
    public Vector3? m_strikePoint;
    protected readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    protected ItemDrop.ItemData m_rightItem;

    public List<ItemDrop.ItemData> GetInventory() { return m_inventory; }
    public ItemDrop.ItemData GetRightItem() { return m_rightItem; }
    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.Contains(item)) return false;
        m_rightItem = item; return true;
    }

    // A pickaxe swing, resolved at once: the hit collider's IDestructible takes the hit, terrain gets the weapon's effect.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        var weapon = GetRightItem();
        if (weapon == null || weapon.m_shared.m_buildPieces != null) return false;
        var cam = Camera.main;
        if (cam == null) return false;
        Vector3 eye = cam.transform.position, point, dir;
        Collider collider = null;
        if (m_strikePoint.HasValue)
        {
            point = m_strikePoint.Value; m_strikePoint = null;
            dir = (point - eye).sqrMagnitude > 1e-6f ? (point - eye).normalized : cam.transform.forward;
            // The ground collider at that x,z whose surface lies nearest the point.
            float best = float.PositiveInfinity;
            foreach (var h in Physics.RaycastAll(new Vector3(point.x, 1000f, point.z), Vector3.down, 2000f, LayerMask.GetMask("terrain", "static_solid")))
                if (System.Math.Abs(h.point.y - point.y) < best) { best = System.Math.Abs(h.point.y - point.y); collider = h.collider; }
        }
        else
        {
            dir = cam.transform.forward;
            if (Physics.Raycast(eye, dir, out RaycastHit hit, 50f, LayerMask.GetMask("terrain", "static_solid", "piece", "Default"))) { collider = hit.collider; point = hit.point; }
            else point = eye + dir * 50f;
        }
        m_stamina -= weapon.m_shared.m_attackStamina;
        if (collider == null) return true;
        if (weapon.m_shared.m_useDurability) weapon.m_durability -= 1f;
        var destructible = collider.GetComponentInParent<IDestructible>();
        if (destructible != null)
        {
            var hitData = new HitData { m_point = point, m_dir = dir, m_toolTier = weapon.m_shared.m_toolTier };
            hitData.m_damage.m_pickaxe = weapon.m_shared.m_damages.m_pickaxe;
            hitData.m_damage.m_damage = weapon.m_shared.m_damages.m_damage;
            hitData.SetAttacker(this);
            destructible.Damage(hitData);
        }
        else if (collider.GetComponent<Heightmap>() != null && weapon.m_shared.m_spawnOnHitTerrain != null)
            Attack.SpawnOnHitTerrain(point, weapon.m_shared.m_spawnOnHitTerrain, this, 0f, weapon, null, false);
        return true;
    }
}

public class Player : Humanoid
{
    public enum PlacementStatus { Valid, Invalid, NotInWater, NoBuildZone, PrivateZone }
    public static Player m_localPlayer;
    public long m_playerID = 72057594037927937L;
    public bool m_intro;
    public GameObject m_placementGhost;
    private GameObject m_ghostPrefab;
    private PlacementStatus m_placementStatus = PlacementStatus.Invalid;
    public Vector3 m_moveDir;
    public bool m_run;

    public long GetPlayerID() { return m_playerID; }
    public bool InIntro() { return m_intro; }
    public Vector3 GetEyePoint() { return transform.position + Vector3.up * 1.7f; }
    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; if (m_placementGhost != null) Object.Destroy(m_placementGhost); }

    private void Update()
    {
        if (this != m_localPlayer) return;
        bool take = TakeInput();
        Vector3 move = Vector3.zero;
        bool attack = false, attackHold = false, secondary = false, secondaryHold = false, block = false, blockHold = false, jump = false, crouch = false, run = false, autoRun = false, dodge = false;
        if (take)
        {
            if (Input.GetKey(KeyCode.W)) move.z += 1f;
            if (Input.GetKey(KeyCode.S)) move.z -= 1f;
            if (Input.GetKey(KeyCode.D)) move.x += 1f;
            if (Input.GetKey(KeyCode.A)) move.x -= 1f;
            attack = Input.GetMouseButtonDown(0); attackHold = Input.GetMouseButton(0);
            secondary = Input.GetMouseButtonDown(2); secondaryHold = Input.GetMouseButton(2);
            block = Input.GetMouseButtonDown(1); blockHold = Input.GetMouseButton(1);
            jump = Input.GetKeyDown(KeyCode.Space); crouch = Input.GetKey(KeyCode.LeftControl); run = Input.GetKey(KeyCode.LeftShift);
        }
        // With a building tool the primary button places the selected piece instead of attacking.
        if (InPlacementMode())
        {
            UpdatePlacementGhost(false);
            if (attack) TryPlacePiece(GetSelectedPiece());
            attack = attackHold = false;
        }
        else if (m_placementGhost != null) { Object.Destroy(m_placementGhost); m_placementGhost = null; }
        SetControls(move, attack, attackHold, secondary, secondaryHold, block, blockHold, jump, crouch, run, autoRun, dodge);
        if (m_moveDir != Vector3.zero && Camera.main != null)
        {
            var f = Camera.main.transform.forward; f.y = 0f;
            f = f.sqrMagnitude > 1e-6f ? f.normalized : Vector3.forward;
            var r = new Vector3(f.z, 0f, -f.x);
            // Moves a fixed distance each frame (7 or 4 divided by 60, whatever Time.deltaTime is)
            // and snaps the player to the ground height, while the game's Player moves through its
            // character physics.
            var step = (f * m_moveDir.z + r * m_moveDir.x).normalized * (m_run ? 7f : 4f) / 60f;
            var p = transform.position + step;
            transform.position = GameWorld.Ground(p.x, p.z);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput()
    {
        return !IsDead() && !InIntro() && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible()
            && !TextInput.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir; m_run = run;
        // Only the attack press is acted on here and every other flag is dropped, unlike the
        // game's Player, which also handles blocking, jumping, crouching, dodging and the
        // secondary attack.
        if (attack) StartAttack(null, false);
    }

    public bool InPlacementMode() { return GetRightItem()?.m_shared.m_buildPieces != null; }

    public bool SetSelectedPiece(string name)
    {
        var table = GetRightItem()?.m_shared.m_buildPieces;
        if (table == null) return false;
        int i = table.m_pieces.FindIndex(p => p != null && Utils.GetPrefabName(p.name) == name);
        if (i < 0) return false;
        table.m_selected = i; return true;
    }

    public Piece GetSelectedPiece()
    {
        var go = GetRightItem()?.m_shared.m_buildPieces?.GetSelected();
        return go != null ? go.GetComponent<Piece>() : null;
    }

    public PlacementStatus GetPlacementStatus() { return m_placementStatus; }

    // The ghost is a bare copy of the piece (no collider, no terrain op) that marks where it would go.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        var piece = GetSelectedPiece();
        if (piece == null)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = null; m_ghostPrefab = null; m_placementStatus = PlacementStatus.Invalid; return;
        }
        if (m_placementGhost == null || m_ghostPrefab != piece.gameObject)
        {
            if (m_placementGhost != null) Object.Destroy(m_placementGhost);
            m_placementGhost = new GameObject(piece.gameObject.name);
            var copy = m_placementGhost.AddComponent<Piece>();
            copy.m_name = piece.m_name; copy.m_noInWater = piece.m_noInWater; copy.m_waterPiece = piece.m_waterPiece;
            m_ghostPrefab = piece.gameObject;
        }
        if (!PieceRayTest(out Vector3 point, out Vector3 normal, out Piece _, out Heightmap _, out Collider waterSurface, false))
        {
            m_placementStatus = PlacementStatus.Invalid; return;
        }
        m_placementGhost.transform.position = point;
        var ghostPiece = m_placementGhost.GetComponent<Piece>();
        if (ghostPiece.m_noInWater && waterSurface != null) m_placementStatus = PlacementStatus.NotInWater;
        else if (Location.IsInsideNoBuildLocation(point)) m_placementStatus = PlacementStatus.NoBuildZone;
        else if (!PrivateArea.CheckAccess(point, 0f, flashGuardStone, false)) m_placementStatus = PlacementStatus.PrivateZone;
        else m_placementStatus = PlacementStatus.Valid;
    }

    // One ray from the camera through the view centre, 50 m, on terrain, static solids, pieces and water.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        var cam = Camera.main;
        int mask = LayerMask.GetMask("terrain", "static_solid", "piece", "Water");
        if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, 50f, mask) && hit.collider != null)
        {
            point = hit.point; normal = hit.normal;
            piece = hit.collider.GetComponentInParent<Piece>();
            heightmap = hit.collider.GetComponent<Heightmap>();
            waterSurface = hit.collider.gameObject.layer == LayerMask.NameToLayer("Water") ? hit.collider : null;
            return true;
        }
        point = normal = Vector3.zero; piece = null; heightmap = null; waterSurface = null;
        return false;
    }

    // Places the piece at the ghost after spending the tool's cost (1 durability, 5 stamina).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // No build resources are checked or consumed here, whereas placing a piece in the game
        // requires and takes the piece's resources.
        if (piece == null || m_placementGhost == null || m_placementStatus != PlacementStatus.Valid)
        {
            Message(MessageHud.MessageType.Center, "Invalid placement");
            return false;
        }
        var tool = GetRightItem();
        if (tool != null && tool.m_shared.m_useDurability) tool.m_durability -= 1f;
        m_stamina -= 5f;
        GameWorld.Spawn(piece.gameObject, m_placementGhost.transform.position, m_placementGhost.transform.rotation);
        return true;
    }
}
