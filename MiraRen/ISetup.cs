using System;
using System.Threading.Tasks;

namespace MiraRen
{
	/// <summary>
	/// An installer's progress display: a list of steps with their results, a choice of options
	/// and notes for the log.
	/// </summary>
	public interface ISetup : IDisposable
	{
		void SetSteps(params string[] steps);
		void FinishStep(string message, bool wasSuccessful);
		void UpdateStep(string message, bool? wasSuccessful);
		void UpdateStep(int stepIndex, string message, bool? wasSuccessful);
		void SetInclusions(string text, params SetupInclusion[] inclusions);
		void ShowMessage(string text, params object[] args);
		void AddNote(string message, params object[] args);
		Task ConcludeAsync();
	}
}
