// Stand-in for the game's engine: entities, their sub-entities and state machines.
using System.Collections.Generic;

using Engine.Processes;

namespace Engine.Logic
{
    public class CEntity
    {
        private readonly List<CEntity> mSubEntities = new List<CEntity>();

        public CEntity(int entityId)
        {
            Id = entityId;
        }

        public int Id { get; private set; }

        public virtual void Release()
        {
            foreach (CEntity entity in mSubEntities)
            {
                entity.Release();
            }
            mSubEntities.Clear();
        }

        /// <summary>
        /// Sub-entities are updated with their owner.
        /// </summary>
        public virtual void Update(TTime elapsed)
        {
            foreach (CEntity entity in mSubEntities)
            {
                entity.Update(elapsed);
            }
        }

        protected void AddSubEntity(CEntity entity)
        {
            mSubEntities.Add(entity);
        }
    }

    public struct TState
    {
        public delegate void EnterCallback();
        public delegate int LoopCallback(TTime elapsed);
        public delegate void LeaveCallback();

        internal int Id;
        internal EnterCallback Enter;
        internal LoopCallback Loop;
        internal LeaveCallback Leave;

        public TState(int id, EnterCallback enter, LoopCallback loop, LeaveCallback leave)
        {
            Id = id;
            Enter = enter;
            Loop = loop;
            Leave = leave;
        }
    }

    /// <summary>
    /// Runs one state at a time. A loop returns the next state's id; a change made from inside
    /// a loop stands, whatever that loop returns. Once ended, the machine keeps the id of the
    /// state it left.
    /// </summary>
    public class CStateMachine
    {
        private readonly Dictionary<int, TState> mStates = new Dictionary<int, TState>();
        private int mChanges;

        public CStateMachine()
        {
            CurrentStateId = -1;
        }

        public int CurrentStateId { get; private set; }
        public TTime CurrentStateLoopTime { get; private set; }
        public int CurrentStateLoopCount { get; private set; }
        public bool Running { get; private set; }

        public void AddState(TState state)
        {
            mStates[state.Id] = state;
        }

        public void Begin(int stateId)
        {
            End();
            Enter(stateId);
        }

        public void End()
        {
            if (Running)
            {
                TState state = mStates[CurrentStateId];
                Running = false;
                mChanges++;
                if (state.Leave != null)
                {
                    state.Leave();
                }
            }
        }

        /// <summary>
        /// Leaves the current state and enters another. False when the machine is not running,
        /// or has no such state, or is in it already.
        /// </summary>
        public bool ChangeState(int stateId)
        {
            if (!Running || !mStates.ContainsKey(stateId) || stateId == CurrentStateId)
            {
                return false;
            }
            End();
            Enter(stateId);
            return true;
        }

        public void Update(TTime elapsed)
        {
            if (!Running)
            {
                return;
            }
            TState state = mStates[CurrentStateId];
            CurrentStateLoopTime += elapsed;
            CurrentStateLoopCount++;
            int changes = mChanges;
            int next = state.Loop != null ? state.Loop(elapsed) : state.Id;
            if (changes == mChanges && next != state.Id)
            {
                ChangeState(next);
            }
        }

        private void Enter(int stateId)
        {
            TState state;
            if (mStates.TryGetValue(stateId, out state))
            {
                CurrentStateId = stateId;
                Running = true;
                CurrentStateLoopTime = new TTime();
                CurrentStateLoopCount = 0;
                mChanges++;
                if (state.Enter != null)
                {
                    state.Enter();
                }
            }
        }
    }

    internal sealed class CWorld
    {
        public readonly Dictionary<int, CEntity> Entities = new Dictionary<int, CEntity>();
    }
}

namespace Engine.Logic.API
{
    public static class World
    {
        public static T GetEntityAs<T>(int entityId) where T : class
        {
            CEntity entity;
            return CGameContext.Current.Get<CWorld>().Entities.TryGetValue(entityId, out entity) ? entity as T : null;
        }

        internal static void Add(CEntity entity) { CGameContext.Current.Get<CWorld>().Entities[entity.Id] = entity; }
        internal static void Remove(CEntity entity) { CGameContext.Current.Get<CWorld>().Entities.Remove(entity.Id); }
    }
}
