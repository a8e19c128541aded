// Part of the Android stand-in (stubs/Android): android.animation (ValueAnimator ticking on the UI thread) and the interpolators.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Android.StandIn;
using Android.Views.Animations;

namespace Android.Animation
{
	public interface ITimeInterpolator
	{
		float GetInterpolation(float input);
	}

	public enum ValueAnimatorRepeatMode { Restart = 1, Reverse = 2 }

	public abstract class Animator : Java.Lang.Object
	{
		public event EventHandler AnimationCancel;
		public event EventHandler AnimationEnd;

		public virtual void Start() { }
		public virtual void Cancel() { }

		internal void RaiseCancel() { if (AnimationCancel != null) AnimationCancel(this, EventArgs.Empty); }
		internal void RaiseEnd() { if (AnimationEnd != null) AnimationEnd(this, EventArgs.Empty); }
	}

	/// <summary>Runs in real time on the UI thread (a tick every 16 ms); all its state is touched there only.</summary>
	public class ValueAnimator : Animator
	{
		public class AnimatorUpdateEventArgs : EventArgs
		{
			public AnimatorUpdateEventArgs(ValueAnimator animation)
			{
				Animation = animation;
			}

			public ValueAnimator Animation { get; }
		}

		public const int Infinite = -1;
		const int FrameMillis = 16;
		/// <summary>The animators running now (the host waits for the ones that end, and stops all on Quit).</summary>
		static readonly HashSet<ValueAnimator> active = new HashSet<ValueAnimator>();

		float[] floats;
		int[] ints;
		long duration = 300;
		ITimeInterpolator interpolator = new AccelerateDecelerateInterpolator();
		Java.Lang.Object animatedValue;
		int generation;
		long startTicks;
		bool running;

		public event EventHandler<AnimatorUpdateEventArgs> Update;

		public virtual Java.Lang.Object AnimatedValue { get { return animatedValue; } }
		public virtual int RepeatCount { get; set; }
		public virtual ValueAnimatorRepeatMode RepeatMode { get; set; } = ValueAnimatorRepeatMode.Restart;
		public virtual bool IsRunning { get { return running; } }

		/// <summary>How many running animators will end by themselves (RepeatCount not Infinite).</summary>
		internal static int EndingCount
		{
			get
			{
				lock (active)
				{
					int n = 0;
					foreach (ValueAnimator a in active) if (a.RepeatCount != Infinite) n++;
					return n;
				}
			}
		}

		/// <summary>The running animators that end by themselves, described by who listens to their updates.</summary>
		internal static string DescribeEnding()
		{
			lock (active)
			{
				var names = new List<string>();
				foreach (ValueAnimator a in active)
					if (a.RepeatCount != Infinite)
						names.Add(a.duration + " ms animator updating " + (a.Update != null ? a.Update.Method.DeclaringType.FullName : "nothing"));
				return string.Join("; ", names);
			}
		}

		/// <summary>Stops every animator without raising events (the host's Quit).</summary>
		internal static void StopAll()
		{
			lock (active)
			{
				foreach (ValueAnimator a in active)
				{
					a.running = false;
					a.generation++;
				}
				active.Clear();
			}
		}

		void SetRunning(bool value)
		{
			running = value;
			lock (active)
			{
				if (value) active.Add(this);
				else active.Remove(this);
			}
		}

		public static ValueAnimator OfFloat(params float[] values)
		{
			return new ValueAnimator { floats = values };
		}

		public static ValueAnimator OfInt(params int[] values)
		{
			return new ValueAnimator { ints = values };
		}

		public virtual ValueAnimator SetDuration(long duration)
		{
			if (duration < 0) throw new ArgumentException("Animators cannot have negative duration: " + duration);
			this.duration = duration;
			return this;
		}

		public virtual void SetInterpolator(ITimeInterpolator value)
		{
			interpolator = value ?? new LinearInterpolator();
		}

		/// <summary>The first frame runs at once when called on the UI thread, as on Android.</summary>
		public override void Start()
		{
			// Called from a thread other than the UI thread, this stub posts the start to the UI
			// thread, whereas Android's ValueAnimator throws at once when the calling thread has
			// no Looper.
			OnUiThread(() =>
			{
				int gen = ++generation;
				SetRunning(true);
				startTicks = Stopwatch.GetTimestamp();
				Tick(gen);
			});
		}

		public override void Cancel()
		{
			// Cancel likewise posts from other threads, where Android throws when the calling
			// thread has no Looper.
			OnUiThread(() =>
			{
				if (!running) return;
				SetRunning(false);
				generation++;
				RaiseCancel();
				RaiseEnd();
			});
		}

		static void OnUiThread(System.Action action)
		{
			if (UiThread.IsCurrent) action();
			else UiThread.Post(action);
		}

		void Tick(int gen)
		{
			if (gen != generation || !running) return;
			double elapsed = (Stopwatch.GetTimestamp() - startTicks) * 1000.0 / Stopwatch.Frequency;
			double total = duration <= 0 ? double.MaxValue : elapsed / duration;
			bool done = RepeatCount != Infinite && total >= RepeatCount + 1;
			int iteration = done ? Math.Max(0, RepeatCount) : (int)Math.Floor(total);
			float fraction = done ? 1f : (float)(total - iteration);
			if (RepeatMode == ValueAnimatorRepeatMode.Reverse && iteration % 2 == 1) fraction = 1 - fraction;
			SetValue(interpolator.GetInterpolation(fraction));
			try
			{
				if (Update != null) Update(this, new AnimatorUpdateEventArgs(this));
			}
			catch
			{
				SetRunning(false);
				throw;
			}
			if (gen != generation || !running) return;
			if (done)
			{
				SetRunning(false);
				RaiseEnd();
			}
			else
				UiThread.PostDelayed(() => Tick(gen), FrameMillis);
		}

		void SetValue(float fraction)
		{
			int n = floats != null ? floats.Length : ints.Length;
			Func<int, float> at = i => floats != null ? floats[i] : ints[i];
			float from, to, local;
			if (n == 1)
			{
				from = 0;
				to = at(0);
				local = fraction;
			}
			else
			{
				float pos = fraction * (n - 1);
				int i = Math.Max(0, Math.Min(n - 2, (int)Math.Floor(pos)));
				from = at(i);
				to = at(i + 1);
				local = pos - i;
			}
			if (floats != null) animatedValue = from + local * (to - from);
			else animatedValue = (int)(from + local * (to - from));
		}
	}
}

namespace Android.Views.Animations
{
	public interface IInterpolator : Android.Animation.ITimeInterpolator
	{
	}

	public class LinearInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation(float input) { return input; }
	}

	public class AccelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation(float input) { return input * input; }
	}

	public class DecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation(float input) { return 1f - (1f - input) * (1f - input); }
	}

	public class AccelerateDecelerateInterpolator : Java.Lang.Object, IInterpolator
	{
		public float GetInterpolation(float input) { return (float)(Math.Cos((input + 1) * Math.PI) / 2.0) + 0.5f; }
	}
}
