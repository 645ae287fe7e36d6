using UnityEngine;


namespace Shared.Render
{
	/// <summary>
	/// Auto disable part system when effect is ended and special delay is over
	/// </summary>
	[RequireComponent(typeof(ParticleSystem))]
	public class AutoDisablePartSystem : MonoBehaviour
	{
		// Public constants enums

		public enum State
		{
			/// <summary>
			/// This is the starting state. When disableObjectOnEnd is set, an active object that
			/// never gets PlayEffect is deactivated by Update once its system stops playing.
			/// </summary>
			Disabled = -1,
			WaitingForEndEvent = 0,
			Countdown,
			Count,
		}

		public enum TimeCountingType
		{
			AfterStart = 0,
			AfterEndEmission = 1,
			Count,
		}

		// Public properties

		public ParticleSystem PartSystem { get { return _partSystem; } }

		// Main ComponentBase methods

		// Start is called before the first frame update.
		void Start()
		{
			Init();
		}

		// Update is called once per frame.
		void Update()
		{
			float dt = Time.deltaTime;

			switch (state)
			{
			case State.Disabled:
			{
				if (disableObjectOnEnd && _partSystem.isPlaying == false)
				{
					gameObject.SetActive(false);
				}
				break;
			}
			case State.WaitingForEndEvent:
			{
				UpdateWaitingForEndEvent(dt);
				break;
			}
			case State.Countdown:
			{
				UpdateCountdown(dt);
				break;
			}
			}
		}

		// Public methods

		public void PlayEffect()
		{
			if (_partSystem == null)
			{
				Init();
			}

			// The object is activated first because Update only runs on an active object, and the
			// states below depend on it.
			gameObject.SetActive(true);
			_partSystem.Play(true);
			state = State.WaitingForEndEvent; // if effect start then wait until EndEmition event
			_timer = 0.0f;
		}

		public void StopEffect()
		{
			if (_partSystem == null)
			{
				Init();
			}

			_partSystem.Stop(true, ParticleSystemStopBehavior.StopEmitting);
			// The countdown starts at 0, so the next Update calls StopAndDisableEffect.
			// timeToDisable does not apply on this path.
			state = State.Countdown;
			_timer = 0.0f;
		}

		public void StopAndDisableEffect()
		{
			if (_partSystem == null)
			{
				Init();
			}

			state = State.Disabled;
			_timer = 0.0f;
			_partSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

			if (disableObjectOnEnd)
			{
				gameObject.SetActive(false);
			}
		}

		// Utility methods

		void Init()
		{
			_partSystem = GetComponent<ParticleSystem>();
		}

		void UpdateWaitingForEndEvent(float dt)
		{
			_timer += dt;
			bool timeIsOver = false;

			switch (disableTimeCountingMoment)
			{
			case TimeCountingType.AfterStart:
			{
				// The count-up in _timer is never read. AfterStart ends the wait on the first
				// Update.
				timeIsOver = true;
				break;
			}
			case TimeCountingType.AfterEndEmission:
			{
				timeIsOver = _partSystem.isEmitting == false;
				break;
			}
			}

			if (timeIsOver == true)
			{
				// The timer is reloaded so it counts down. With timeToDisable at 1.0, the effect
				// is cleared about one second after the wait ends.
				_timer = timeToDisable;
				state = State.Countdown;
			}
		}

		void UpdateCountdown(float dt)
		{
			_timer -= dt;
			if (_timer <= 0.0f)
			{
				StopAndDisableEffect();
			}
		}

		// Public members

		public TimeCountingType disableTimeCountingMoment = TimeCountingType.AfterEndEmission;
		public float timeToDisable = 1.0f;

		public bool disableObjectOnEnd = true;			// Deactivate object when delay is over or particle system is stopped

		// Private members
		ParticleSystem _partSystem;
		State state = State.Disabled;
		float _timer = 0.0f;
	}
}
