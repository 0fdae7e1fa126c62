/*
 * Starts the game after registering the current assembly with the reflection helper. Without a
 * debugger attached, any exception from the game is caught, the simulator is reset, and an
 * exception screen is run instead.
 */
using System;

using Engine;
using Engine.Games;
using Engine.Games.Action;
using Engine.Physics.API;

namespace AvatarHorror
{

	/// <summary>
	/// The main class.
	/// </summary>
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main (string [] args)
		{
			CReflectionHelper.AddCurrentAssembly ();
			if (System.Diagnostics.Debugger.IsAttached)
			{
				// With a debugger attached, no catch wraps the game, so exceptions reach the
				// debugger.
				using (var game = new CActionGame ("GameParams", "ActionGameParams"))
				{
					game.Run ();
				}
			}
			else
			{
				try
				{
					using (var game = new CActionGame ("GameParams", "ActionGameParams"))
					{
						game.Run ();
					}
				}
				catch (Exception ex)
				{
					// The simulator is reset before the exception screen starts running.
					Simulator.Reset ();
					using (var game = new CExceptionHandler (ex, @"fonts\Debug"))
					{
						game.Run ();
					}
				}
			}
		}
	}

}
