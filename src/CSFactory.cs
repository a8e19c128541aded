/*
 * Runs a background thread that calls the subclass Render on request. Perform sets a flag, and Run
 * polls it every 100 ms, clears it and renders. Working reports whether a render is in progress,
 * and Abort ends the loop.
 */
using Java.Util.Concurrent;

namespace Evtelio
{
	public abstract class CSFactory : Java.Lang.Thread
	{
		public readonly CSRenderer Renderer;

		private bool working;
		// Set by other threads and read by Run without the semaphore.
		private volatile bool make;
		private volatile bool stop;

		private Semaphore workingSem;
		private Semaphore makeSem;

		public bool Working
		{
			get
			{
				workingSem.Acquire();
				bool working = this.working;
				workingSem.Release();
				return working;
			}
		}

		private bool Make
		{
			get
			{
				makeSem.Acquire();
				bool make = this.make;
				makeSem.Release();
				return make;
			}

			set
			{
				makeSem.Acquire();
				make = value;
				makeSem.Release();
			}
		}

		public abstract void Render();

		public CSFactory(CSRenderer renderer)
		{
			Renderer = renderer;

			workingSem = new Semaphore(1);
			makeSem = new Semaphore(1);
		}

		public void Abort()
		{
			stop = true;
		}

		public void Perform()
		{
			Make = true;
		}

		public override void Run()
		{
			while (true)
			{
				if (stop) break;

				if (make)
				{
					// Clearing the flag before Render lets a Perform made during the render
					// trigger one more pass.
					Make = false;

					workingSem.Acquire();
					working = true;
					workingSem.Release();

					try
					{
						// Exceptions from Render are swallowed so the thread keeps polling.
						Render();
					}
					catch
					{
					}
					
					workingSem.Acquire();
					working = false;
					workingSem.Release();
				}

				if (!make) Sleep(100);
			}
		}
	}
}
