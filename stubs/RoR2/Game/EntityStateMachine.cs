// Stand-in for the game's entity state machine (RoR2.EntityStateMachine): not the real RoR2.
using System;
using EntityStates;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// Runs one EntityState at a time. A state set with SetNextState is entered at the start of the next FixedUpdate or Update.
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;
        public EntityState state { get; private set; }
        private EntityState nextState;

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (var machine in gameObject.GetComponents<EntityStateMachine>())
                if (machine.customName == customName) return machine;
            return null;
        }

        private static EntityState Create(SerializableEntityStateType type)
            => type.stateType != null ? (EntityState)Activator.CreateInstance(type.stateType) : new Idle();

        private void Start()
        {
            if (state == null) SetState(nextState ?? Create(initialStateType));
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            var exiting = state;
            state = null;
            exiting?.OnExit();
        }

        public bool HasPendingState() => nextState != null;
        public bool CanInterruptState(InterruptPriority priority) => state == null || state.GetMinimumInterruptPriority() <= priority;

        public void SetNextState(EntityState newState)
        {
            newState.outer = this;
            nextState = newState;
        }

        public void SetNextStateToMain() => SetNextState(Create(mainStateType));

        public bool SetInterruptState(EntityState newState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newState);
            return true;
        }

        /// Exits the current state and enters newState now. On the authority the new state's payload
        /// goes once through OnSerialize and back through OnDeserialize, as it would to other peers.
        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            newState.OnEnter();
            if (state != newState || !newState.isAuthority) return;
            var writer = new NetworkWriter();
            newState.OnSerialize(writer);
            newState.OnDeserialize(new NetworkReader(writer.ToArray()));
        }
    }
}
