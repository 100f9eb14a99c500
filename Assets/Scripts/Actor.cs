/*
 * Runs one battle unit built on Health. Start reads max health, attack delay and move speed from
 * shared game data tables, caches animation clip ids and hooks the animator's frame events.
 * Whoever owns the actor sets state, facing (through CalculateFacingDirection) and calls
 * OnFixedUpdate, which switches clips only when one of those changed. Frame events either put the
 * actor back to Idle or call aiController.Fire and play an attack sound. Damage and healing go
 * through Health but also manage a health bar, the death sound and effect, and a single reused
 * heal effect.
 */
using UnityEngine;
using System;
using FallingSkies;

public class Actor : Health
{
    public ActorManager.Archetype archetype = ActorManager.Archetype.CloseRange;
    public ActorManager.ActorLevel level = ActorManager.ActorLevel.Level_1;

    public Projectile projectilePrefab;

    /// <summary>
    /// At most one heal effect is held here. It uses the Manual destroy policy while held and is
    /// switched to Pool when CleanUpHealEffect releases it.
    /// </summary>
    private GameObject healingEffect = null;

    public enum Direction
    {
        North = 0,
        NorthEast,
        NorthWest,

        South,
        SouthEast,
        SouthWest,

        East,
        West,
    };

    /// <summary>
    /// Start looks up each clip by the text of these names, so each name must match a clip in the
    /// animator. RunW must stay last because animIds is sized from it.
    /// </summary>
    public enum EAnimations
    {
        FireE,
        FireN,
        FireNE,
        FireNW,
        FireS,
        FireSE,
        FireSW,
        FireW,

        IdleE,
        IdleN,
        IdleNE,
        IdleNW,
        IdleS,
        IdleSE,
        IdleSW,
        IdleW,

        RunE,
        RunN,
        RunNE,
        RunNW,
        RunS,
        RunSE,
        RunSW,
        RunW,
    };

    public enum EState
    {
        Attacking,
        Moving,
        Idle
    }

    public bool actorDead { get; set; }
    public float attackDelay { get; set; }
    public bool isMeleeType { get; set; }
    public float moveSpeed { get; set; }
 
    /// <summary>
    /// Start points both links at this actor, which IsLinked reads as not being in any list.
    /// </summary>
    public Actor prev { get; set; }
    public Actor next { get; set; }   

    private Direction facingDirection = Direction.North;
    private Direction previousFacingDirection = Direction.North;  

    public int healerCount { get; set; }

    public AIController aiController { get; set; }

    public FallingSkies.Constants.Allegiance allegiance { get; set; }

    public tk2dSprite actorSprite { get; set; }
    public tk2dSpriteAttachPoint spriteAttachPoint { get; private set; }

    public EState state { get; set; }
    private EState previousState = EState.Idle;
    

    /// <summary>
    /// One slot per EAnimations value (RunW + 1 = 24), filled in Start with the clip id for that
    /// name.
    /// </summary>
    private int[] animIds = new int[(int)EAnimations.RunW + 1];

    /// <summary>
    /// Registration is a separate call and does not happen in Start.
    /// </summary>
    public void RegisterActor()
    {
        ActorManager.Instance.RegisterActor(this);
    }

    void Start()
    {
        facingDirection = Direction.North;
        state = EState.Idle;

        tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();

        // Each index is cast to EAnimations and its name is used for the lookup; for example, i =
        // 0 gives "FireE".
        for (int i = 0; i < animIds.Length; ++i)
        {
            animIds[i] = animator.GetClipIdByName(((EAnimations)i).ToString());
        }

        aiController = gameObject.GetComponent<AIController>();

        BattleManager battleManager = BattleManager.Instance;
        if (battleManager != null)
        {
            // In a replay, the 10% bonus comes from recorded replay attack data instead of the
            // player's current boosts.
            if (battleManager.bIsReplay)
            {
                float statBonus = 1.0f;
                if (Singleton<GameSystems>.Instance.replayData.attackData[(int)BattleManager.AttackData.UnitLevel] != 0)
                {
                    statBonus = statBonus + 0.1f;
                }

                // CeilToInt rounds up. For example, a table value of 95 with bonus 1.1 gives
                // 104.5, which becomes 105.
                HealthMax = Mathf.CeilToInt(statBonus * Singleton<GameSystems>.Instance.gameData.unitHealth[(int)archetype, (int)level]);
                // A zero table entry falls back to 100 health.
                if (HealthMax == 0)
                {
                    HealthMax = 100;
                }
                HealthCurr = HealthMax;
            }
            else
            {
                PlayerData playerData = Singleton<GameSystems>.Instance.playerData;

                float statBonus = 1.0f;
                if (playerData.aBoosts[(int)UpgradeManager.UpgradeType.UnitIncreaseLevel] == true)
                {
                    statBonus = statBonus + 0.1f;
                }                
                HealthMax = Mathf.CeilToInt(statBonus * Singleton<GameSystems>.Instance.gameData.unitHealth[(int)archetype, (int)level]);
                if (HealthMax == 0)
                {
                    HealthMax = 100;
                }
                HealthCurr = HealthMax;
            }
        }
        else
        {
            // Outside a battle no bonus is applied, so the raw table value is used.
            HealthMax = Singleton<GameSystems>.Instance.gameData.unitHealth[(int)archetype, (int)level];
            if (HealthMax == 0)
            {
                HealthMax = 100;
            }
            HealthCurr = HealthMax;
        }

        attackDelay = Singleton<GameSystems>.Instance.gameData.unitAttackRate[(int)archetype, (int)level];
        // The table value is inverted into seconds between attacks. A value of 2 gives 0.5, and
        // zero or a negative value gives 1 second.
        attackDelay = (attackDelay > 0) ? (1.0f / attackDelay) : 1.0f;

        moveSpeed = ActorManager.Instance.actorArchetypeMoveSpeed[(int)archetype];
       
        // Self-links mean the actor starts unlinked.
        prev = this;
        next = this;        

        // Frame events from attack clips drive firing and the return to Idle; see
        // ActorAnimationEventTriggered.
        animator.AnimationEventTriggered += ActorAnimationEventTriggered;

        actorSprite = gameObject.GetComponent<tk2dSprite>();
        // The attach point component is added at runtime instead of being read from the object.
        spriteAttachPoint = gameObject.AddComponent<tk2dSpriteAttachPoint>();

        isMeleeType = ActorManager.Instance.IsMeleeType(this.archetype, allegiance);
    }

    /// <summary>
    /// A frame whose eventInt is 1 sets state to Idle, and the next OnFixedUpdate then plays the
    /// idle clip for the current facing. Any other event value fires through aiController and plays
    /// a random attack sound.
    /// </summary>
    private void ActorAnimationEventTriggered(tk2dSpriteAnimator spriteAnimator, tk2dSpriteAnimationClip spriteAnimationClip, int frameIndex)
    {
        if (spriteAnimationClip.frames[frameIndex].eventInt == 1)
        {
            state = EState.Idle;
        }
        else
        {
            Vector3 particlePosition = gameObject.transform.position;
            // The sound plays at the actor's x and y with z fixed at 10.
            particlePosition.z = 10.0f;

            aiController.Fire();

            // battleSounds holds UnitCount entries per allegiance. For example, archetype 2 with
            // allegiance 1 gives index UnitCount + 2.
            int index = (int)archetype + (int)allegiance * (int)ActorManager.Archetype.UnitCount;
            if (archetype < ActorManager.Archetype.UnitCount)
            {
                if (AudioManager.Instance.battleSounds[index].audioClips.Length > 0)
                {
                    // Random.Range with integer bounds excludes the upper bound, so the result is
                    // always a valid clip index.
                    int audioIndex = UnityEngine.Random.Range(0, AudioManager.Instance.battleSounds[index].audioClips.Length);

                    AudioManager.Instance.PlayClipOnceOffWithVariation(AudioManager.Instance.battleSounds[index].audioClips[audioIndex],
                                                                        particlePosition,
                                                                        0.05f  /*pitchVariance*/,
                                                                        0.0f  /*pitchOffset*/);
                }
            }
        }
    }

    public GridManager.GridCoord GetGridPosition()
    {
        return aiController.GetGridPosition();
    }

    public Vector3 GetWorldPosition()
    {
        return aiController.GetWorldPosition();
    }

    /// <summary>
    /// The x offset stays within ±15% of the sprite width. The y offset falls between 25% and 75%
    /// of the sprite height above the sprite position. Both use ActorManager's randDet generator,
    /// not UnityEngine.Random.
    /// </summary>
    public Vector3 GetRandomBulletImpactPosition()
    {
        Vector3 worldPosition = actorSprite.transform.position;

        Vector3 bounds = actorSprite.GetBounds().size;
        worldPosition.x += ((float)ActorManager.Instance.randDet.NextDouble() - 0.5f) * bounds.x * 0.3f;
        worldPosition.y += (bounds.y * 0.25f) + ((float)ActorManager.Instance.randDet.NextDouble() * bounds.y * 0.5f);
        
        return worldPosition;
    }

    private void CleanUpHealEffect()
    {
        if (healingEffect != null)
        {
            healingEffect.GetComponent<Effect>().eDestroyPolicy = Effect.EEffectDestroyPolicy.Pool;
            healingEffect.GetComponent<Effect>().RequestDestroy();
            healingEffect = null;
        }
    }

    public override void TakeDamage(int damage)
    {
        if (!actorDead)
        {
            // For now, create a health bar when taking damage.
            if (HealthCurr >= HealthMax)
            {
                // A bar is created only when the hit lands while the actor is at full health.
                // Later hits reuse it, but healing back to full and being hit again creates
                // another. The bar sits 0.5 units above the sprite's height.
                Vector3 offset = new Vector3(0.0f, actorSprite.GetBounds().size.y + 0.5f, 0.0f);
                UIHealthBarManager.Instance.CreateHealthBarForObject(gameObject, offset, false);
            }

            base.TakeDamage(damage);

            if (IsDead)
            {
                // Health is clamped to 0 and the sprite is hidden. actorDead then makes TakeDamage
                // and HealDamage do nothing on later calls.
                healthCurr = 0;
                actorDead = true;
                actorSprite.renderer.enabled = false;

                if (archetype < ActorManager.Archetype.UnitCount)
                {
                    // Death sounds come two allegiance groups past the attack sounds. For example,
                    // archetype 1 with allegiance 0 gives index 2 * UnitCount + 1. Index 8 uses
                    // offset variance 0.25 and index 13 uses 0.15, both with pitch variance 0.07;
                    // every other index uses 0 and 0.05.
                    int idx = 2 * (int)ActorManager.Archetype.UnitCount + (int)archetype + (int)allegiance * (int)ActorManager.Archetype.UnitCount;
                    float variance = 0.0f;
                    float pitchVariance = 0.05f;
                    if (idx == 8)
                    {
                        variance = 0.25f;
                        pitchVariance = 0.07f;
                    }
                    else if (idx == 13)
                    {
                        variance = 0.15f;
                        pitchVariance = 0.07f;
                    }
                    // Only the first clip of the death sound entry is played.
                    AudioManager.Instance.PlayClipOnceOffWithVariation(AudioManager.Instance.battleSounds[idx].audioClips[0], transform.position, pitchVariance, variance);
                }

                // The held heal effect is released before the death effect plays.
                CleanUpHealEffect();
                EffectManager.Instance.PlayEffectActorDie(this);
            }
        }
    }

    /// <summary>
    /// The first heal creates the effect and keeps it with the Manual policy. Later heals restart
    /// that same effect instead of creating another.
    /// </summary>
    public override void HealDamage(int heal)
    {
        if (!actorDead)
        {
            base.HealDamage(heal);
            if (healingEffect == null)
            {
                healingEffect = EffectManager.Instance.PlayEffectActorHealDamage(this);
                if (healingEffect != null)
                {
                    healingEffect.GetComponent<Effect>().eDestroyPolicy = Effect.EEffectDestroyPolicy.Manual;
                }
            }
            else
            {
                healingEffect.GetComponent<Effect>().Reset();
            }
        }
    }

    void OnDestroy()
    {
        // Deregistration happens only while the actor is parented under an object that has an
        // ActorManager component.
        if (ActorManager.Instance != null && transform.parent.GetComponent<ActorManager>() != null)
        {
            ActorManager.Instance.DeregisterActor(this);
        }

        // Releasing here returns a held heal effect to the pool when the actor object is
        // destroyed.
        CleanUpHealEffect();
    }

    /// <summary>
    /// OnFixedUpdate is not one of Unity's message names, so the owner must call it. It compares
    /// state and facing against the values saved at the end of the last call. Start sets Idle and
    /// North, which match those saved defaults, so no clip is played until one of them changes.
    /// </summary>
    public void OnFixedUpdate()
    {
        if (state != previousState || facingDirection != previousFacingDirection)
        {
            tk2dSpriteAnimator animator = GetComponent<tk2dSpriteAnimator>();
            // If no case matches, clip id 0 is played.
            int animId = 0;

            switch (state)
            {
                case EState.Attacking:
                    switch (facingDirection)
                    {
                        case Direction.East: animId = animIds[(int)EAnimations.FireE]; break;
                        case Direction.North: animId = animIds[(int)EAnimations.FireN]; break;
                        case Direction.NorthEast: animId = animIds[(int)EAnimations.FireNE]; break;
                        case Direction.NorthWest: animId = animIds[(int)EAnimations.FireNW]; break;
                        case Direction.South: animId = animIds[(int)EAnimations.FireS]; break;
                        case Direction.SouthEast: animId = animIds[(int)EAnimations.FireSE]; break;
                        case Direction.SouthWest: animId = animIds[(int)EAnimations.FireSW]; break;
                        case Direction.West: animId = animIds[(int)EAnimations.FireW]; break;
                    }
                    break;

               case EState.Moving:
                    switch (facingDirection)
                    {
                        case Direction.East: animId = animIds[(int)EAnimations.RunE]; break;
                        case Direction.North: animId = animIds[(int)EAnimations.RunN]; break;
                        case Direction.NorthEast: animId = animIds[(int)EAnimations.RunNE]; break;
                        case Direction.NorthWest: animId = animIds[(int)EAnimations.RunNW]; break;
                        case Direction.South: animId = animIds[(int)EAnimations.RunS]; break;
                        case Direction.SouthEast: animId = animIds[(int)EAnimations.RunSE]; break;
                        case Direction.SouthWest: animId = animIds[(int)EAnimations.RunSW]; break;
                        case Direction.West: animId = animIds[(int)EAnimations.RunW]; break;
                    }
                    break;

                case EState.Idle:
                    switch (facingDirection)
                    {
                        case Direction.East: animId = animIds[(int)EAnimations.IdleE]; break;
                        case Direction.North: animId = animIds[(int)EAnimations.IdleN]; break;
                        case Direction.NorthEast: animId = animIds[(int)EAnimations.IdleNE]; break;
                        case Direction.NorthWest: animId = animIds[(int)EAnimations.IdleNW]; break;
                        case Direction.South: animId = animIds[(int)EAnimations.IdleS]; break;
                        case Direction.SouthEast: animId = animIds[(int)EAnimations.IdleSE]; break;
                        case Direction.SouthWest: animId = animIds[(int)EAnimations.IdleSW]; break;
                        case Direction.West: animId = animIds[(int)EAnimations.IdleW]; break;
                    }
                    break;
                                

                default:
                    break;
            }
            animator.Play(animator.GetClipById(animId));
        }
        // Saving after every call, even when nothing changed, makes the next call react only to
        // new changes.
        previousState = state;
        previousFacingDirection = facingDirection;
    }

    /// <summary>
    /// The x component is compared with cosines, so direction should be roughly unit length. For
    /// example, (0.5, 0.87) has y &gt; 0 and x between cos75 and cos15, so it gives North. (1, 0)
    /// has y == 0 and x &gt; 0, so it gives NorthEast. A zero vector keeps the North default. With
    /// y not zero and x exactly ±cos75, no branch matches and North is kept.
    /// </summary>
    public void CalculateFacingDirection(Vector3 direction)
    {
        // North is the result for any input that no branch below catches.
        facingDirection = Direction.North;

        // cosine(15) = 15 degrees on either side of x axis
        const float cos15 = 0.9659258f;
        const float cos75 = 0.2588190f;

        float x = direction.x;
        float y = direction.y;

        if (y > 0)
        {
            if (x > cos15)
            {
                facingDirection = Direction.NorthEast;
            }
            else if (x > cos75)
            {
                facingDirection = Direction.North;
            }
            else if (x < -cos15)
            {
                facingDirection = Direction.SouthWest;
            }
            else if (x < -cos75)
            {
                facingDirection = Direction.West;
            }
            else if (x > -cos75 && x < cos75)
            {
                facingDirection = Direction.NorthWest;
            }
        }
        else if (y < 0)
        {
            if (x > cos15)
            {
                facingDirection = Direction.NorthEast;
            }
            else if (x > cos75)
            {
                facingDirection = Direction.East;
            }
            else if (x < -cos15)
            {
                facingDirection = Direction.SouthWest;
            }
            else if (x < -cos75)
            {
                facingDirection = Direction.South;
            }
            else if (x > -cos75 && x < cos75)
            {
                facingDirection = Direction.SouthEast;
            }
        }
        else if (x < 0)
        {
            facingDirection = Direction.SouthWest;
        }
        else if (x > 0)
        {
            facingDirection = Direction.NorthEast;
        }
    }

    /// <summary>
    /// The actor is unlinked only when both links still point to itself; if either points
    /// elsewhere, it counts as linked.
    /// </summary>
    public bool IsLinked()
    {
        return !(prev == this && next == this);
    }
}
