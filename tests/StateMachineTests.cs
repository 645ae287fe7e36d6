/*
 * Checks BaseStateMachine through Lights, a two-state machine built from TimedStates. State 0
 * hands over to 1 after 1 s, and state 1 hands back after 0.5 s. Every enter and exit is written
 * to a shared log, so the tests can check the order of transitions, what Reset does, state lookup
 * by index, and how the machine behaves with a state number it does not know.
 */
using System.Collections.Generic;
using Shared.StateMachine;
using Xunit;

public class StateMachineTests
{
    /// <summary>A game's state: it moves to its next state after a given time.</summary>
    private class TimedState : BaseState
    {
        private readonly int id;
        private readonly int next;
        private readonly float duration;
        private readonly List<string> log;
        /// <summary>
        /// Time accumulates in Update and is reset in EnterState, so each visit starts a fresh
        /// count.
        /// </summary>
        private float time;

        public TimedState(int id, int next, float duration, List<string> log)
        {
            this.id = id;
            this.next = next;
            this.duration = duration;
            this.log = log;
        }

        public override void EnterState() { time = 0f; log.Add("enter " + id); }
        public override void ExitState() { log.Add("exit " + id); }
        public override void Update(float dt) { time += dt; }
        /// <summary>
        /// Returning its own id means stay. The next id is returned once the accumulated time
        /// reaches duration.
        /// </summary>
        public override int MustChangeState() { return time >= duration ? next : id; }
    }

    private class Lights : BaseStateMachine
    {
        public readonly List<string> Log = new List<string>();
        public override int NumStates { get { return 2; } }
        protected override int GetInitialState() { return 0; }
        protected override BaseState CreateState(int stateType)
        {
            // Any stateType other than 0 builds state 1, which times out after 0.5 s back to 0.
            return stateType == 0 ? new TimedState(0, 1, 1f, Log) : new TimedState(1, 0, 0.5f, Log);
        }
    }

    [Fact]
    public void StatesChangeWhenMustChangeStateSaysSo()
    {
        var machine = new Lights();
        // Init enters the initial state 0, which writes "enter 0".
        machine.Init();
        Assert.Equal(0, machine.CurrentState);
        machine.Update(0.6f);
        Assert.Equal(0, machine.CurrentState);
        // 0.6 + 0.6 = 1.2 reaches the 1 s duration, so state 0 exits and state 1 enters.
        machine.Update(0.6f);
        Assert.Equal(1, machine.CurrentState);
        // 0.5 exactly meets state 1's duration because the comparison is >=.
        machine.Update(0.5f);
        Assert.Equal(0, machine.CurrentState);
        Assert.Equal(new[] { "enter 0", "exit 0", "enter 1", "exit 1", "enter 0" }, machine.Log);

        machine.ChangeState(1);
        // The machine is switched to 1 and then Reset, which exits 1 and enters 0 again. Those
        // four entries start at index 5 of the log.
        machine.Reset();
        Assert.Equal(0, machine.CurrentState);
        Assert.Equal(new[] { "exit 0", "enter 1", "exit 1", "enter 0" }, machine.Log.GetRange(5, 4));
        Assert.IsType<TimedState>(machine.GetState<TimedState>(1));
        // With NumStates of 2, index 2 has no state.
        Assert.Null(machine.GetState(2));

        // An unknown state leaves none active, and Update then does nothing.
        machine.ChangeState(5);
        machine.Update(10f);
        Assert.Equal(5, machine.CurrentState);

        // ChangeState then brings it back.
        machine.ChangeState(1);
        Assert.Equal(1, machine.CurrentState);
        Assert.Equal("enter 1", machine.Log[machine.Log.Count - 1]);
    }
}
