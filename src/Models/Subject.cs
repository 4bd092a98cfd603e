/*
 * Describes a subject, the grades it is taught in and how many periods a week it needs per grade.
 * Grade lists travel as text through ApplicableGradesDisplay: its setter parses with ParseGrades,
 * and its getter compacts the sorted list back into a range or a comma list. GetPeriodsForGrade
 * first checks IsApplicableToGrade, then picks a count from the grade band, the subject's name or
 * short name, and RequiredPeriodsPerWeek. It uses fixed fallbacks when that count is not positive,
 * or, for some grade 7–8 subjects, when it equals a given value.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;

namespace TimetableApp.Models
{
    public class Subject : INotifyPropertyChanged
    {
        /// <summary>
        /// Id raises no change notification, unlike the other settable properties.
        /// </summary>
        public int Id { get; set; }
        
        private string _name = "";
        [Required]
        public string Name { get => _name; set { _name = value; OnPropertyChanged(nameof(Name)); } }
        
        private string _shortName = "";
        public string ShortName { get => _shortName; set { _shortName = value; OnPropertyChanged(nameof(ShortName)); } }
        
        /// <summary>
        /// Defaults to 2. A value of zero or less makes GetPeriodsForGrade use its fallbacks
        /// instead.
        /// </summary>
        private int _requiredPeriodsPerWeek = 2;
        public int RequiredPeriodsPerWeek
        {
            get => _requiredPeriodsPerWeek;
            set { _requiredPeriodsPerWeek = value; OnPropertyChanged(nameof(RequiredPeriodsPerWeek)); }
        }
        
        private List<int> _applicableGrades = new List<int>();
        public List<int> ApplicableGrades
        {
            get => _applicableGrades;
            // Only replacing the whole list notifies. Adding to or removing from the current list
            // raises nothing, not even for ApplicableGradesDisplay, which is derived from it.
            set { _applicableGrades = value; OnPropertyChanged(nameof(ApplicableGrades)); OnPropertyChanged(nameof(ApplicableGradesDisplay)); }
        }
        
        private bool _canRepeatDaily = true;
        public bool CanRepeatDaily { get => _canRepeatDaily; set { _canRepeatDaily = value; OnPropertyChanged(nameof(CanRepeatDaily)); } }

        public string ApplicableGradesDisplay
        {
            get
            {
                // A null or empty list displays as "1-8".
                if (ApplicableGrades == null || !ApplicableGrades.Any())
                    return "1-8";
                
                var sorted = ApplicableGrades.OrderBy(g => g).ToList();
                // A gap-free run of two or more grades collapses to a range: [3,4,5] has 5-3 equal
                // to 3-1, so it shows "3-5". [1,3] fails the test and shows "1, 3", and a single
                // grade shows on its own.
                if (sorted.Count > 1 && sorted.Last() - sorted.First() == sorted.Count - 1)
                    return $"{sorted.First()}-{sorted.Last()}";
                return string.Join(", ", sorted);
            }
            set
            {
                // Goes through the ApplicableGrades setter, which already raises both names, so
                // ApplicableGradesDisplay is raised a second time here.
                ApplicableGrades = ParseGrades(value);
                OnPropertyChanged(nameof(ApplicableGradesDisplay));
            }
        }

        /// <summary>
        /// Returns a new sorted list with no duplicates. It returns grades 1 to 8 when the input is
        /// blank or yields no valid grade, so it never returns an empty list.
        /// </summary>
        public static List<int> ParseGrades(string? input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return new List<int> { 1, 2, 3, 4, 5, 6, 7, 8 };
                
            var grades = new HashSet<int>();
            // Splitting on spaces separates a word from its number: "Grade 7-8" becomes "Grade",
            // which cleans to an empty string and is skipped, and "7-8", which adds 7 and 8.
            var parts = input.Split(new[] { ',', ';', ' ', '፣' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var cleaned = p.Trim().ToLowerInvariant().Replace("grades", "").Replace("grade", "").Trim();
                if (cleaned.Contains('-'))
                {
                    var range = cleaned.Split('-');
                    if (range.Length == 2 && int.TryParse(range[0].Trim(), out int start) && int.TryParse(range[1].Trim(), out int end))
                    {
                        // Ranges may be written either way round, so "5-3" adds 3, 4 and 5. Values
                        // outside 1 to 12 are dropped, so "10-14" adds 10, 11 and 12.
                        for (int i = Math.Min(start, end); i <= Math.Max(start, end); i++)
                        {
                            if (i >= 1 && i <= 12) grades.Add(i);
                        }
                    }
                }
                else if (int.TryParse(cleaned, out int g))
                {
                    // A single number is kept only if it is between 1 and 12. Text that does not
                    // parse as a whole number is skipped without an error.
                    if (g >= 1 && g <= 12) grades.Add(g);
                }
            }
            
            if (!grades.Any())
                return new List<int> { 1, 2, 3, 4, 5, 6, 7, 8 };
                
            return grades.OrderBy(g => g).ToList();
        }

        public bool IsApplicableToGrade(int grade)
        {
            // An unset or empty list counts as every grade, which matches the 1 to 8 default from
            // ParseGrades.
            if (ApplicableGrades == null || !ApplicableGrades.Any()) return true;
            return ApplicableGrades.Contains(grade);
        }

        public int GetPeriodsForGrade(int grade)
        {
            // A grade the subject is not taught in gets 0 periods before any name matching is
            // tried.
            if (!IsApplicableToGrade(grade)) return 0;
            
            // G1-6 vs G7-8 structural weekly requirements
            if (grade >= 1 && grade <= 6)
            {
                // For grades 1 to 6, the first check that matches Name or ShortName
                // case-insensitively returns, and a positive RequiredPeriodsPerWeek always wins
                // over the fallback. Amharic with 0 stored periods in grade 3 gives 5; with 4
                // stored periods it gives 4. Art and Sport match on Name only.
                if (string.Equals(Name, "Mathematics", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Maths", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 6;
                if (string.Equals(Name, "English", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Eng", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 6;
                if (string.Equals(Name, "Environmental Science", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "E/S", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 6;
                if (string.Equals(Name, "Amharic", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Amh", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 5;
                if (string.Equals(Name, "Art", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 3;
                if (string.Equals(Name, "Moral/Ethics", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Ethic", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 3;
                if (string.Equals(Name, "Afan Oromo", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "A/O", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                if (string.Equals(Name, "Computer", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Com", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                if (string.Equals(Name, "Sport", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                
                // Any other subject falls back to 2 when no positive count is set.
                return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
            }
            else
            {
                // Grade 7 and 8 overrides
                if (string.Equals(Name, "Mathematics", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Maths", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 && RequiredPeriodsPerWeek != 6 ? RequiredPeriodsPerWeek : 5;
                // Every grade outside 1 to 6 reaches this branch, including 0 or 9 to 12 when the
                // subject applies to them. For Mathematics, English, Amharic, Afan Oromo and Art,
                // a stored count equal to the grade 1–6 fallback is also replaced. Mathematics
                // stored as 6 gives 5, stored as 4 gives 4, and stored as 0 gives 5.
                if (string.Equals(Name, "English", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Eng", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 && RequiredPeriodsPerWeek != 6 ? RequiredPeriodsPerWeek : 5;
                if (string.Equals(Name, "Amharic", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Amh", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 && RequiredPeriodsPerWeek != 5 ? RequiredPeriodsPerWeek : 4;
                if (string.Equals(Name, "Afan Oromo", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "A/O", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 && RequiredPeriodsPerWeek != 2 ? RequiredPeriodsPerWeek : 3;
                if (string.Equals(Name, "Art", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 && RequiredPeriodsPerWeek != 3 ? RequiredPeriodsPerWeek : 1;
                // From here on, only a count of zero or less triggers the fallback, and any
                // positive stored count is returned as it is.
                if (string.Equals(Name, "General Science", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "G/S", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 5;
                if (string.Equals(Name, "Social Studies", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "S/studies", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 3;
                if (string.Equals(Name, "Civics", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 3;
                if (string.Equals(Name, "TVT", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                if (string.Equals(Name, "Computer", StringComparison.OrdinalIgnoreCase) || string.Equals(ShortName, "Com", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                if (string.Equals(Name, "Sport", StringComparison.OrdinalIgnoreCase)) return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
                
                return RequiredPeriodsPerWeek > 0 ? RequiredPeriodsPerWeek : 2;
            }
        }
        
        public event PropertyChangedEventHandler? PropertyChanged;
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }
    }
}
