// Stand-in for the game's characters (Character, Humanoid, Player, Attack, Skills): plain replacements
// holding only what the plugin calls or patches; the game itself cannot be had here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new();
    public string m_name = "";
    public bool m_flying, m_run, m_walk;
    public float m_health = 100f, m_speed = 4f, m_runSpeed = 8f, m_jumpForce = 8f, m_waterLevel = -10000f, m_swimDepth = 2f;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public BaseAI m_baseAI;
    protected bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_baseAI = GetComponent<BaseAI>();
        s_characters.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public virtual string GetHoverName() => m_name;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);
    public void SetTamed(bool tamed) => m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;
    public void SetHealth(float health) => m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    /// <summary>
    /// The showText argument is ignored here, while the game's Heal shows the healed amount as
    /// floating text when it is true.
    /// </summary>
    public void Heal(float hp, bool showText = true) => SetHealth(GetHealth() + hp);

    // On the ground when a collider other than its own lies within a short distance below it.
    public bool IsOnGround()
    {
        foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.4f, ~0))
            if (hit.collider.transform.root != transform.root) return true;
        return false;
    }

    // Swimming while the water's surface lies more than the swim depth above its feet.
    public bool IsSwimming() => m_waterLevel - transform.position.y > m_swimDepth;

    // Jumps from the ground only.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (m_body == null || !IsOnGround()) return;
        Vector3 velocity = m_body.velocity;
        velocity.y = m_jumpForce;
        m_body.velocity = velocity;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        m_dead = true;
        if (m_nview != null && m_nview.IsValid()) m_nview.Destroy();
        else Destroy(gameObject);
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == Player.m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    public float m_attackEnd;

    // Starts the right-hand item's attack; it lasts half a second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || m_rightItem == null) return false;
        m_currentAttack = (m_rightItem.m_shared.m_attack ?? new Attack()).Clone();
        m_attackEnd = Time.time + 0.5f;
        return m_currentAttack.Start(this, m_rightItem);
    }

    public bool InAttack() => m_currentAttack != null && Time.time < m_attackEnd;
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public GameObject m_attackProjectile;
    public GameObject m_lastProjectile;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        if (m_attackProjectile != null)
        {
            GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
            m_lastProjectile = UnityEngine.Object.Instantiate(m_attackProjectile, spawnPoint, Quaternion.LookRotation(aimDir));
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = t.position + Vector3.up * 1.5f + t.forward;
        aimDir = t.forward;
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType { Ride = 110 }
    public Dictionary<SkillType, float> m_skillLevels = new();
    public float GetSkillFactor(SkillType skillType) => m_skillLevels.TryGetValue(skillType, out float level) ? level / 100f : 0f;
}

public interface IDoodadController
{
    bool IsValid();
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new();
    public IDoodadController m_doodadController;
    public bool m_attached, m_inCutscene;
    public long m_playerID = 1;
    public string m_playerName = "Player";
    public Inventory m_inventory = new();
    public Dictionary<string, string> m_knownTexts = new();

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;
    public override string GetHoverName() => m_playerName;
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Skills GetSkills() => GetComponent<Skills>();
    public Inventory GetInventory() => m_inventory;
    public bool InCutscene() => m_inCutscene;
    public IDoodadController GetDoodadController() => m_doodadController;
    public bool IsAttached() => m_attached;
    public bool IsRiding() => m_doodadController != null && m_doodadController.IsValid() && m_doodadController is Sadle;
    public Dictionary<string, string> GetKnownTexts() => m_knownTexts;

    public void AddKnownText(string label, string text)
    {
        if (m_knownTexts.ContainsKey(label)) return;
        m_knownTexts.Add(label, text);
        Message(MessageHud.MessageType.TopLeft, "New compendium entry: " + label);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
        m_attached = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopDoodadControl()
    {
        if (m_doodadController != null && m_doodadController.IsValid()) m_doodadController.OnUseStop(this);
        m_doodadController = null;
        m_attached = false;
    }

    // The local player's controller: keys to a move direction and buttons, handed to SetControls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (this != m_localPlayer) return;
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"), ZInput.GetButtonDown("Jump"),
            false, ZInput.GetButton("Run"), false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge = false)
    {
        m_run = run;
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
        if (IsRiding())
        {
            Vector3 look = GameCamera.instance != null ? GameCamera.instance.transform.forward : transform.forward;
            m_doodadController.ApplyControlls(movedir, look, run, autoRun, blockHold);
        }
        else if (jump) Jump();
    }
}
