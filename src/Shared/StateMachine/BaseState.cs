namespace Shared.StateMachine
{
	/// <summary>
	/// One state of a BaseStateMachine. MustChangeState returns the id of the state to change to,
	/// or the state's own id to stay.
	/// </summary>
	public abstract class BaseState
	{
		public virtual void EnterState() { }
		public virtual void ExitState() { }
		public virtual void Update(float dt) { }
		public abstract int MustChangeState();
	}
}
