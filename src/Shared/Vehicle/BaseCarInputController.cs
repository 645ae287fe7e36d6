/*
 * Holds a car's current driving inputs: throttle, brake, steering, handbrake, look direction, and
 * the power-up and respawn triggers. Subclasses fill these in through UpdateInputs, and only
 * Steering can be set from outside. SetInputs overwrites every value at once, and ResetInputs
 * zeroes them all. UpdateNotPlayingInputs reads the source but then keeps only throttle.
 */
using System;
using UnityEngine;
using Rewired;
using Shared.Inputs;

namespace Shared.Vehicle
{
    public abstract class BaseCarInputController
    {
        protected Car car;
        protected Vector2 lookDir = new Vector2(0, 0);
        protected float throttle;
        protected float brake;
        protected float steering;
        protected bool handbrake;
        protected bool triggerPowerUp;
        protected bool forceRespawn;

        public float Throttle => throttle;
        public float Brake => brake;
        public bool HandBrake => handbrake;
        public virtual float Steering { get => steering; internal set => steering = value; }
        public Vector2 LookDir => lookDir;
        public bool TriggerPowerUp => triggerPowerUp;
        public bool ForceRespawn => forceRespawn;

        public abstract InputType Type { get; }
        
        public BaseCarInputController(Car car) 
        {
            this.car = car;
        }

        public virtual void RegisterCallbacks(bool register) { }

        public virtual void UpdateNotPlayingInputs() 
        {
            // The subclass is polled first so its own state stays current, and every field except
            // throttle is then overwritten.
            UpdateInputs();
            // Brake follows ground speed capped at 1, so a speed of 0.4 gives a brake of 0.4 and a
            // speed of 3.0 gives 1.
            brake = Mathf.Min(1.0f, car.GroundSpeed);
            steering = 0.0f;
            lookDir = new Vector2(0, 0);
            handbrake = false;
            triggerPowerUp = false;
            forceRespawn = false;
        }

        public virtual void ResetInputs() 
        {
            throttle = 0f;
            brake = 0f;
            steering = 0f;
            handbrake = false;
            triggerPowerUp = false;
            forceRespawn = false;
            lookDir = new Vector2(0, 0);
        }

        public virtual void SetInputs(float throttle, float brake, float steering, bool handbrake, bool triggerPowerUp, bool forceRespawn, Vector2 lookDir)
        {
            this.throttle = throttle;
            this.brake = brake;
            this.steering = steering;
            this.handbrake = handbrake;
            this.triggerPowerUp = triggerPowerUp;
            this.forceRespawn = forceRespawn;
            this.lookDir = lookDir;
        }

        public abstract void UpdateInputs();

        public static bool IsHuman(InputType input) 
        {
            // Any input type other than AI counts as human.
            return input != InputType.AI;
        }

        public static bool IsLocalPlayer(InputType input) 
        {
            return GamepadInputs.IsLocalPlayer(input);
        }
    }
}
