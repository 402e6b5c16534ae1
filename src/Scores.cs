/*
 * Holds one gymnast's entrant details and a thirteen-slot scoresheet as observable properties for
 * data binding. Tariffs are integers in tenths, and -1 marks a slot not yet entered. ClearScores
 * resets the slots and totals, and ClearEntrant also resets the entrant fields. Recalculate turns
 * the tariffs into running totals, and NextDeduction reports where entry has stopped for the
 * current discipline.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace D_Judge
{
	public partial class Scores : ObservableObject
	{
		public const int maxSkills = 10;
		/// <summary>
		/// Slot layout: 0 to 9 are skills, 10 is the penalty, 11 is the bonus and 12 holds the
		/// final total.
		/// </summary>
		public const int BonusIndex = 11;
		public const int PenaltyIndex = 10;
		public const int ClearIndex = 12;
		public const int MaxIndex = 12;

		[ObservableProperty]
		bool hasConcurrent;
		[ObservableProperty]
		bool hasNumSkills;
		[ObservableProperty]
		bool hasLabels;
		[ObservableProperty]
		bool dMTFrom7;
		[ObservableProperty]
		int dMTOneSkill;

		[ObservableProperty]
		string version;

		[ObservableProperty]
		string competition;
		[ObservableProperty]
		string venue;
		[ObservableProperty]
		string theDate;

		[ObservableProperty]
		string gymnastLabel;
		[ObservableProperty]
		string gymnastName;
		[ObservableProperty]
		string clubName;
		[ObservableProperty]
		string className;
		[ObservableProperty]
		string grade;
		[ObservableProperty]
		string gender;
		[ObservableProperty]
		string ageGroup;

		[ObservableProperty]
		string scoreStatus;

		[ObservableProperty]
		string discipline;

		[ObservableProperty]
		string totalScoreText;

		[ObservableProperty]
		int numSkills;
		[ObservableProperty]
		int numScores;
		[ObservableProperty]
		int[] tariffs;
		[ObservableProperty]
		double[] totals;
		[ObservableProperty]
		int round;

		[ObservableProperty]
		int gymnastID;

		public Scores() : base()
		{
			version = "";
			hasConcurrent = false;
			hasNumSkills = false;
			hasLabels = false;
			dMTFrom7 = false;
			dMTOneSkill = 9;

			competition = "";
			venue = "";
			theDate = "";

			gymnastName = " ";
			gymnastLabel = " ";
			clubName = " ";
			className = " ";
			grade = " ";
			gender = " ";
			ageGroup = " ";
			discipline = "TRI";

			numSkills = maxSkills;
			// With ten skills this starts at 12, covering the skill, penalty and bonus slots.
			numScores = numSkills + 2;

			scoreStatus = "NoConnection";

			round = 1;

			gymnastID = 0;

			ClearScores();
		}

		public void ClearScores()
		{
			// Thirteen entries, one per slot 0 to MaxIndex, all marked unentered.
			Tariffs = [-1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1, -1];
			Totals = new double[MaxIndex + 1];
		}

		public bool ScoresEntered()
		{
			// Only slots 0 to 11 are checked, so the final-total slot never counts as an entry.
			for (int i = 0; i < maxSkills + 2; ++i)
			{
				if (Tariffs[i] >= 0)
					return true;
			}

			return false;
		}

		public void ClearEntrant()
		{
			GymnastName = " ";
			GymnastLabel = " ";
			ClubName = " ";
			ClassName = " ";
			Grade = " ";
			Gender = " ";
			AgeGroup = " ";
			Discipline = "TRI";
			GymnastID = 0;
			ClearScores();
		}

		public bool Recalculate()
		{
			double[] newTotal = new double[Scores.MaxIndex + 1];

			// Math.Max turns -1 into 0, so tariffs 15, -1, 20 give running totals 1.5, 1.5, 3.5.
			newTotal[0] = Math.Max(0, Tariffs[0]) / 10.0;
			for (int i = 1; i < maxSkills; i++)
			{
				newTotal[i] = newTotal[i - 1] + Math.Max(0, Tariffs[i]) / 10.0;
			}

			// The penalty is taken off the ten-skill total, then the bonus added; the clear slot
			// carries the final total.
			newTotal[PenaltyIndex] = newTotal[9] - Math.Max(0, Tariffs[PenaltyIndex]) / 10.0;
			newTotal[BonusIndex] = newTotal[PenaltyIndex] + Math.Max(0, Tariffs[BonusIndex]) / 10.0;
			newTotal[ClearIndex] = newTotal[BonusIndex];

			Totals = newTotal;

			return true;
		}

		public int NextDeduction()
		{
			// DMT checks only slot 1 and TUM checks slots 1 to 7, while other disciplines check
			// slots 1 to 9.
			int lastSkill = maxSkills;

			if (Discipline == "DMT")
				lastSkill = 2;
			if (Discipline == "TUM")
				lastSkill = 8;

			for (int i = 1; i < lastSkill; i++)
			{
				// Returns the slot before the first empty one, so an empty slot 4 gives 3. If
				// every checked slot is filled, the result is BonusIndex.
				if (Tariffs[i] < 0)
					return i - 1;
			}

			return Scores.BonusIndex;
		}
	}
}
