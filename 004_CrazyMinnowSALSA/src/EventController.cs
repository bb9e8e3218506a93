using System;
using UnityEngine;


namespace CrazyMinnow.SALSA
{
    /// <summary>
    /// Turns the phase transitions of GenericController into four static events shared by every
    /// instance. Subscribers receive every controller's notifications and tell them apart by
    /// eventName.
    /// </summary>
    public class EventController : GenericController
	{
		/// <title>Event Notifications</title>
		/// To receive the Mouth Animation Start/Stop Notifications, simply subscribe to the
		/// provided 'EventController.AnimationStarting', 'EventController.AnimationON', 
		/// 'EventController.AnimationEnding', and 'EventController.AnimationOFF'. Example:
		///	
		///	<code>
		///	void Start(){
		///		EventController.AnimationStarting += MyEventAnimationStarting;
		///		EventController.AnimationON += MyEventAnimationON;
		///		EventController.AnimationEnding += MyEventAnimationEnding;
		/// 	EventController.AnimationOFF += MyEventAnimationOFF;
		/// 	}
		/// </code>
		///	
		/// EventControllers fire the respective notifications at the appropriate state, passing
		///	the event name and sender in the EventControllerNotificationArgs. Receiving methods
		///	would look like:
		///	
		///	<code>
		/// void MyEventAnimationStarting(object sender, EventController.EventControllerNotificationArgs e){
		///		Debug.Log("EA Type: ON Animation 1: " + e.eventName + " sender: " + e.sender.name);
		///	}
		///	</code>

		/// <summary>
		/// Occurs when animation starting.
		/// </summary>
		public static event EventHandler<EventControllerNotificationArgs> AnimationStarting;
        /// <summary>
        /// Occurs when animation on.
        /// </summary>
        public static event EventHandler<EventControllerNotificationArgs> AnimationON;
		/// <summary>
		/// Occurs when animation ending.
		/// </summary>
		public static event EventHandler<EventControllerNotificationArgs> AnimationEnding;
		/// <summary>
		/// Occurs when animation off.
		/// </summary>
		public static event EventHandler<EventControllerNotificationArgs> AnimationOFF;
		/// <value>
		/// Stores the notification arguments for firing off the
		/// AnimationStarting, AnimationON, AnimationEnding, or AnimationOFF event notifications.
		/// </value>
		public EventControllerNotificationArgs _eventControllerArgs;
		/// <value>
		/// The sender GameObject of the event.
		/// </value>
		public GameObject sender;
        #region Event Fire Methods


		private void FireAnimationStartingEvent()
		{
			// A static event with no subscribers is null, so firing is skipped.
			if (AnimationStarting != null)
			{
 				AnimationStarting(sender, _eventControllerArgs);
			}
		}
        private void FireAnimationOnEvent()
        {
            if (AnimationON != null)
            {
                AnimationON(sender, _eventControllerArgs);
            }
        }
		private void FireAnimationEndingEvent()
		{
			if (AnimationEnding != null)
			{
				AnimationEnding(sender, _eventControllerArgs);
			}
		}
		private void FireAnimationOffEvent()
		{
			if (AnimationOFF != null)
			{
  				AnimationOFF(sender, _eventControllerArgs);
			}
		}


		#endregion
		/// <summary>
		/// Initializes a new instance of the class.
		/// </summary>
		/// <param name="name">The name of the event to be fired by this controller.</param>
		/// <param name="sender">Notification sender.</param>
		public EventController(string name, GameObject sender)
        {
            // One args object is built here and passed with every notification from this
            // controller.
            _eventControllerArgs = new EventControllerNotificationArgs();
            _eventControllerArgs.eventName = name;
            _eventControllerArgs.sender = sender;
            this.sender = sender;
        }
        
        
		/// <summary>
		/// Gets the instance identifier of the Expression controller. The format of the
		/// ID depends on the type of Expression Controller that this is.
		/// </summary>
		/// <returns>The identifier.</returns>
		public override int GetID()
		{	// all event names MUST be unique per Expression as the name
			// is used to differentiate between event controllers
			return _eventControllerArgs.eventName.GetHashCode();
		}
		/// <summary>
		/// Fires the AnimationStarting notification when the ON lerp starts.
		/// </summary>
		protected override void ON_Start()
		{
			// when the QP starts to lerp
			base.ON_Start();
			// The base runs first, so the phase flags already reflect the new phase when
			// subscribers run.
			FireAnimationStartingEvent();
		}
		/// <summary>
		/// Fires the AnimationON notification when the ON lerp finishes.
		/// </summary>
		protected override void ON_Finish()
		{
			// when the QP has suposedly completed (may call multiple times)
			base.ON_Finish();
			FireAnimationOnEvent();
		}
		/// <summary>
		/// Fires the AnimationEnding notification when the OFF lerp starts.
		/// </summary>
		protected override void OFF_Start()
		{
			// when the QM starts to lerp
			base.OFF_Start();
			FireAnimationEndingEvent();
		}
		/// <summary>
		/// Fires the AnimationOFF notification when the OFF lerp finishes.
		/// </summary>
		protected override void OFF_Finish()
		{
			// when the QM has suposedly completed (may call multiple times)
			base.OFF_Finish();
			FireAnimationOffEvent();
		}


		/// <summary>
		/// Checks equality of the Expression controller to another for dupplicate checks.
		/// </summary>
		/// <param name="other">The Expression controller to check against.</param>
		/// <returns><c>true</c> if the controllers are equal; otherwise, <c>false</c>.</returns>
		public override bool Equals(IExpressionController other)
		{
			EventController o = other as EventController;
			// Identity is the name alone, matching GetID, so two controllers with the same name
			// and different senders count as duplicates.
			if (o != null && this._eventControllerArgs.eventName == o._eventControllerArgs.eventName)
			{
				return true;
			}

			return false;
		}
		/// <summary>
		/// Gets the owner object.
		/// </summary>
		/// <returns>The object.</returns>
		public override GameObject GetObject()
		{
			return null; /* events have no owning game object,
						            * so we just return null  */
		}
		/// <summary>
		/// Determines whether the Expression controller is valid.
		/// </summary>
		/// <returns><c>true</c> if this instance is invalid; otherwise, <c>false</c>.</returns>
		public override bool HasInvalidController()
		{
			// Also guards GetID, which calls GetHashCode on the name and would throw on null.
			return string.IsNullOrEmpty(_eventControllerArgs.eventName);
		}
		/// <summary>
		/// Logs the Expression controller's type. Used for runtime troubleshooting.
		/// </summary>
		public override void LogType()
		{
			Debug.Log("Type of EventController: " + _eventControllerArgs.eventName);
		}


		/// <summary>
		/// Event controller notification arguments.
		/// </summary>
		public class EventControllerNotificationArgs : EventArgs
        {
			/// <value>
			/// The name of the event being sent.
			/// </value>
			public string eventName;
			/// <value>
			/// The sender of the event.
			/// </value>
			public GameObject sender;
        }
	}
}
