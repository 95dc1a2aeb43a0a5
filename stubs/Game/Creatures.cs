// Stand-in for the game's creature parts (BaseAI, MonsterAI, Tameable, Growup, Sadle): plain
// replacements holding only what the plugin calls or patches; the game itself cannot be had here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid() && !m_nview.GetZDO().Has(ZDOVars.s_spawnTime))
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, Time.time);
    }

    // The game's AI runs on the owner of the creature each frame.
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) UpdateAI(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool UpdateAI(float dt) => true;

    public TimeSpan GetTimeSinceSpawned() =>
        TimeSpan.FromSeconds(Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_spawnTime, Time.time));

    public void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;

    // The game's own follow: stay within 3 m, run beyond 10 m.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Follow(GameObject go, float dt)
    {
        float distance = Vector3.Distance(go.transform.position, transform.position);
        if (distance < 3f) StopMoving();
        else MoveTo(dt, go.transform.position, 3f, distance > 10f);
    }

    /// <summary>
    /// The creature moves by writing transform.position directly, one capped step per call. The
    /// game's MoveTo instead steers the character's move direction along a path and leaves the
    /// motion to its physics.
    /// </summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        m_character.m_run = run;
        Vector3 toPoint = point - transform.position;
        float distance = toPoint.magnitude;
        if (distance <= dist)
        {
            StopMoving();
            return true;
        }
        float step = (run ? m_character.m_runSpeed : m_character.m_speed) * dt;
        transform.position += toPoint.normalized * Mathf.Min(step, distance - dist);
        return false;
    }

    public void StopMoving()
    {
        m_character.m_run = false;
    }
}

public class StaticTarget : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public List<ItemDrop> m_consumeItems = new();
    public float m_consumeHeal;
    public GameObject m_follow;
    public Vector3 m_patrolPoint;

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;
    public void ResetPatrolPoint() => m_patrolPoint = transform.position;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool UpdateAI(float dt)
    {
        if (m_follow != null) Follow(m_follow, dt);
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    public EffectList m_petEffect = new();
    public GameObject m_saddleItem;
    public Sadle m_saddle;
    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        m_saddle = GetComponentInChildren<Sadle>(true);
        if (m_saddle != null) m_saddle.gameObject.SetActive(HaveSaddle());
    }

    public bool IsTamed() => m_character.IsTamed();
    public bool IsHungry() => Time.time - m_nview.GetZDO().GetFloat(ZDOVars.s_tameLastFeeding, float.MinValue) > m_fedDuration;

    // A tamed pet answers its user: it follows, or stays when it already follows.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !IsTamed()) return false;
        bool follow = m_monsterAI.GetFollowTarget() != user.gameObject;
        m_monsterAI.SetFollowTarget(follow ? user.gameObject : null);
        user.Message(MessageHud.MessageType.Center, m_character.GetHoverName() + (follow ? " follows you" : " stays"));
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() =>
        m_character.GetHoverName() + (IsTamed() ? (IsHungry() ? " ( Tame, Hungry )" : " ( Tame, Happy )") : "");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item) => m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, Time.time);

    public bool HaveSaddle() => m_saddle != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_haveSaddle);

    public void RPC_AddSaddle(long sender)
    {
        if (HaveSaddle() || m_saddle == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, true);
        m_saddle.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropSaddle(Vector3 userPoint)
    {
        if (!HaveSaddle()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_haveSaddle, false);
        m_saddle.gameObject.SetActive(false);
        SpawnSaddle(userPoint - transform.position);
        return true;
    }

    // Drops the saddle item into the world beside the creature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnSaddle(Vector3 flyDirection)
    {
        if (m_saddleItem != null) Instantiate(m_saddleItem, transform.position + Vector3.up, Quaternion.identity).SetActive(true);
    }
}

public class Growup : MonoBehaviour
{
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs = new();
    private float m_nextGrowCheck;

    // The game checks growth at intervals.
    private void Update()
    {
        if (Time.time < m_nextGrowCheck) return;
        m_nextGrowCheck = Time.time + 5f;
        GrowUpdate();
    }

    // Past the grow time the grown prefab takes the young one's place, tamed as it was.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        ZNetView nview = GetComponent<ZNetView>();
        BaseAI baseAI = GetComponent<BaseAI>();
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || baseAI == null) return;
        if (baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        GameObject grown = Instantiate(GetPrefab(), transform.position, transform.rotation);
        grown.SetActive(true);
        Character young = GetComponent<Character>(), adult = grown.GetComponent<Character>();
        if (young != null && adult != null && young.IsTamed()) adult.SetTamed(true);
        Tameable tameable = GetComponent<Tameable>();
        if (tameable != null && tameable.HaveSaddle()) tameable.DropSaddle(transform.position);
        nview.Destroy();
    }

    private GameObject GetPrefab()
    {
        if (m_altGrownPrefabs == null || m_altGrownPrefabs.Count == 0) return m_grownPrefab;
        float pick = (float)new System.Random().NextDouble() * m_altGrownPrefabs.Sum(e => e.m_weight);
        foreach (GrownEntry entry in m_altGrownPrefabs)
            if ((pick -= entry.m_weight) <= 0f) return entry.m_prefab;
        return m_altGrownPrefabs[m_altGrownPrefabs.Count - 1].m_prefab;
    }
}

public class Sadle : MonoBehaviour, IDoodadController
{
    public enum Speed { Stop, Walk, Run, Turn, NoChange }

    public Character m_character;
    public MonsterAI m_monsterAI;
    public ZNetView m_nview;
    public float m_maxStamina = 100f;
    public Vector3 m_controlDir;
    public Speed m_speed = Speed.NoChange;
    public float m_rideSkill;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_monsterAI = m_character != null ? m_character.GetComponent<MonsterAI>() : null;
        m_nview = m_character != null ? m_character.GetComponent<ZNetView>() : null;
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register<Vector3, int, float>("Controls", RPC_Controls);
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
    }

    public bool IsValid() => this != null;
    public Character GetCharacter() => m_character;
    public float GetStamina() => m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, m_maxStamina);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        Speed speed = run ? Speed.Run : moveDir.z > 0.5f ? Speed.Walk : moveDir.z < -0.5f ? Speed.Stop : block ? Speed.Turn : Speed.NoChange;
        Vector3 direction = lookDir;
        direction.y = 0f;
        direction.Normalize();
        Player player = Player.m_localPlayer;
        float skill = player != null && player.GetSkills() != null ? player.GetSkills().GetSkillFactor(Skills.SkillType.Ride) : 0f;
        m_nview.InvokeRPC("Controls", direction, (int)speed, skill);
    }

    // Applies the rider's direction and speed to the mount.
    private void RPC_Controls(long sender, Vector3 rideDir, int rideSpeed, float skill)
    {
        m_controlDir = rideDir;
        m_speed = (Speed)rideSpeed;
        m_rideSkill = skill;
        m_character.m_run = m_speed == Speed.Run;
        m_character.m_walk = m_speed == Speed.Walk;
    }

    // Makes the player whose object that session (user id) made the rider.
    private void RPC_RequestControl(long sender, long userID)
    {
        Player rider = Player.GetAllPlayers().FirstOrDefault(p => p.GetZDOID().UserID == userID);
        if (rider != null && !rider.IsRiding()) rider.StartDoodadControl(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetControlls()
    {
        m_controlDir = Vector3.zero;
        m_speed = Speed.NoChange;
        m_rideSkill = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseStop(Player player) => ResetControlls();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || character is not Player player) return false;
        m_nview.InvokeRPC("RequestControl", player.GetZDOID().UserID);
        return true;
    }
}
