/*
 * Runs a fixed set of states indexed 0 to NumStates - 1, with at most one active at a time.
 * Subclasses supply the count, build each state through CreateState and choose the starting index.
 * Init must run before Update, Reset or ChangeState, since those index the states array. Each
 * Update ticks the active state and then asks it which index should be active, swapping when the
 * answer differs.
 */
using UnityEngine;


namespace Shared.StateMachine
{
	public abstract class BaseStateMachine
	{
		public bool Initialized
		{
			get { return initialized; }
		}
		
		public int CurrentState
		{
			get { return currState; }
		}
		
		public abstract int NumStates { get; }
		
		protected int currState = -1;
		protected bool initialized = false;
		protected BaseState[] states;
		
		/// <summary>
		/// Calling it again does nothing. GetInitialState must return a valid index, because the
		/// initial state is entered without a range check.
		/// </summary>
		public virtual void Init()
		{
			if (initialized)
				return;
			
			initialized = true;
			CreateStates ();
			
			currState = GetInitialState ();
			states [currState].EnterState ();
		}
		
		protected abstract BaseState CreateState(int stateType);
		
		protected abstract int GetInitialState ();
		
		/// <summary>
		/// Each array slot number is the stateType passed to CreateState.
		/// </summary>
		protected virtual void CreateStates()
		{
			int n = NumStates;
			states = new BaseState[n];
			for (int i = 0; i < n; i++) {
				states[i] = CreateState(i);
			}
		}
		
		public virtual void Reset()
		{
			int init = GetInitialState ();
			if (currState >= 0 && currState < NumStates)
				states [currState].ExitState ();
			
			currState = init;
			states [currState].EnterState ();
		}
		
		public virtual void Update(float dt)
		{
			if (currState >= 0 && currState < NumStates) {
				states [currState].Update (dt);
				
				// A state asks to stay active by returning the current index.
				int changeState = states [currState].MustChangeState ();
				
				if (changeState != currState)
					SwapState (changeState);
			}
		}
		
		/// <summary>
		/// Asking for the already active index neither exits nor re-enters it.
		/// </summary>
		public virtual void ChangeState(int newState)
		{
			if (newState != currState)
				SwapState (newState);
		}
		
		/// <summary>
		/// An out-of-range current state is not exited. An out-of-range newState leaves no active
		/// state, and Update then does nothing until ChangeState or Reset.
		/// </summary>
		protected virtual void SwapState(int newState)
		{
			float t = Time.realtimeSinceStartup;
			Logger.LogVerbose (LogChannels.GameLogic, "[StateMachine] (" + t.ToString() + ") - Swapping state " + currState.ToString() + " for " + newState.ToString());
			if (currState >= 0 && currState < NumStates)
				states[currState].ExitState ();
			currState = newState;
			
			if (currState >= 0 && currState < NumStates)
				states [currState].EnterState ();
		}
		
		public virtual BaseState GetState(int stateIndex)
		{
			if (stateIndex >= 0 && stateIndex < states.Length)
				return states [stateIndex];
			return null;
		}
		
		/// <summary>
		/// Returns null both for an out-of-range index and for a state that is not a T.
		/// </summary>
		public virtual T GetState<T>(int stateIndex) where T : BaseState
		{
			return GetState (stateIndex) as T;
		}
	}
}
