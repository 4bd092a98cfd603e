/*
 * Generates a weekly timetable for every class section. Each grade's subject period counts become
 * individual lessons, each lesson gets a teacher, then a day, then a period. GenerateTimetable
 * drives a fixed sequence: build lessons, spread them over five days, cap same-subject repeats per
 * day, then order periods day by day. Period ordering uses a seeded min-conflicts search backed by
 * swap, Kempe-chain and backtracking repairs. Every stage mutates the same LessonRequirement
 * objects in place, so each stage starts from the AssignedDay and AssignedPeriod left by the one
 * before. The instance fields hold one call's inputs and finished entries, which the credit-hour
 * and conflict reports then read.
 */
using System.Diagnostics;
using TimetableApp.Models;
using TimetableApp.Services.Licensing;

namespace TimetableApp.Services
{
    /// <summary>
    /// Automated timetable scheduler for a 5-day week of 7 periods per day.
    /// </summary>
    public class PDFCompliantTimetableGenerator
    {
        /// <summary>
        /// Inputs and output of the current GenerateTimetable call. Each call overwrites them, and
        /// CalculateCreditHours and DetectConflicts read _teachers, _classSections and _timetable,
        /// so those reports are only meaningful after the entries have been built.
        /// </summary>
        private List<Teacher> _teachers = new List<Teacher>();
        private List<Subject> _subjects = new List<Subject>();
        private List<ClassSection> _classSections = new List<ClassSection>();
        private List<TimeSlot> _timeSlots = new List<TimeSlot>();
        private List<TimetableEntry> _timetable = new List<TimetableEntry>();

        /// <summary>
        /// Outcome of one run. Conflicts holds hard problems (missing inputs, double bookings,
        /// incomplete classes), and any entry there makes Success false. Warnings holds soft issues
        /// such as fallback teachers and repeated or back-to-back subjects. CreditHours is keyed by
        /// teacher id. TotalExpectedPeriods is below 35 per class only when there are no subjects
        /// at all.
        /// </summary>
        public class GenerationResult
        {
            public bool Success { get; set; }
            public List<TimetableEntry> Timetable { get; set; } = new List<TimetableEntry>();
            public List<string> Warnings { get; set; } = new List<string>();
            public List<string> Conflicts { get; set; } = new List<string>();
            public Dictionary<int, CreditHourCalculation> CreditHours { get; set; } = new Dictionary<int, CreditHourCalculation>();
            public int TotalScheduledPeriods { get; set; }
            public int TotalExpectedPeriods { get; set; }
            public double ExecutionTimeMs { get; set; }
        }

        /// <summary>
        /// One lesson to place: a single period of one subject for one class, with its teacher
        /// fixed when it is created. The scheduling stages change only AssignedDay and
        /// AssignedPeriod; TimeSlotId is filled in when entries are built.
        /// </summary>
        public class LessonRequirement
        {
            public int ClassSectionId { get; set; }
            public string ClassSectionName { get; set; } = "";
            public int Grade { get; set; }
            public int SubjectId { get; set; }
            public string SubjectName { get; set; } = "";
            public string SubjectShortName { get; set; } = "";
            public int TeacherId { get; set; }
            public string TeacherCode { get; set; } = "";
            public string TeacherName { get; set; } = "";
            public int TimeSlotId { get; set; }
            /// <summary>
            /// -1 means not placed yet. Once distributed, the day runs 0 to 4, and once ordered,
            /// the period runs 1 to 7. A lesson whose period is still -1 when entries are built
            /// gets the fallback time slot.
            /// </summary>
            public int AssignedDay { get; set; } = -1;
            public int AssignedPeriod { get; set; } = -1;

            /// <summary>
            /// Exact, case-sensitive match against five subject names; any other spelling or casing
            /// gives false.
            /// </summary>
            public bool IsCoreSubject =>SubjectName == "Mathematics" ||
                                        SubjectName == "English" ||
                                        SubjectName == "Amharic" ||
                                        SubjectName == "Environmental Science" ||
                                        SubjectName == "General Science";
        }

        /// <summary>
        /// Runs the whole pipeline and always returns a result. It returns early, with an empty
        /// timetable and Success false, when there are no class sections or no teachers. An empty
        /// subject list yields no lessons, and timeSlots may be null.
        /// </summary>
        public GenerationResult GenerateTimetable(List<Teacher> teachers, List<Subject> subjects,
            List<ClassSection> classSections, List<TimeSlot> timeSlots,
            int academicYear = 2019, bool advancedOptimization = false)
        {
            // The entitlement is demanded only when advancedOptimization is set, and before timing
            // starts or any field is overwritten.
            if (advancedOptimization)
            {
                EntitlementService.Instance.DemandEntitlement("AdvancedOptimization");
            }
            // Times the whole run, including the reports; ExecutionTimeMs receives whole
            // milliseconds.
            var stopwatch = Stopwatch.StartNew();
            _teachers = teachers;
            _subjects = subjects;
            _classSections = classSections;
            _timeSlots = timeSlots;
            // A fresh list on every call, so entries never carry over from an earlier run.
            _timetable = new List<TimetableEntry>();

            var result = new GenerationResult();

            // Teachers are checked after class sections, so when both lists are empty only the
            // class-section message appears. Later _teachers.First() fallbacks depend on this
            // guarantee of at least one teacher.
            if (!_classSections.Any())
            {
                result.Conflicts.Add("No class sections found. Please add classes first.");
                return result;
            }
            if (!_teachers.Any())
            {
                result.Conflicts.Add("No teachers found. Please add teachers first.");
                return result;
            }

            // Ensure standard 5x7 timeslot grid
            if (_timeSlots == null || _timeSlots.Count < 35)
            {
                // A supplied list of 35 or more slots is used as given. Otherwise a full grid is
                // rebuilt with one slot per day per DailySlots entry, numbered from 1 in
                // day-then-period order; with seven daily slots, day 1 period 3 gets id 10.
                _timeSlots = new List<TimeSlot>();
                int id = 1;
                for (int day = 0; day < 5; day++)
                {
                    for (int p = 0; p < SchoolTimeSlots.DailySlots.Count; p++)
                    {
                        var (start, end) = SchoolTimeSlots.DailySlots[p];
                        _timeSlots.Add(new TimeSlot
                        {
                            Id = id++,
                            Day = day,
                            Period = p + 1,
                            StartTime = start,
                            EndTime = end
                        });
                    }
                }
            }

            // 1. Build base list of expected lessons
            var allLessons = BuildAllLessonRequirements(result);
            // Counted before any placement; each class contributes exactly 35 lessons unless there
            // are no subjects.
            result.TotalExpectedPeriods = allLessons.Count;

            // 2. Distribute lessons across the 5 days of the week
            DistributeLessonsAcrossDays(allLessons);

            // 3. Enforce per-day subject limits
            EnforceDailySubjectLimits(allLessons);

            // 4. Assign period indices for each day using min-conflicts search
            bool assignmentSuccessful = AssignPeriodsConflictFree(allLessons, result);

            // 5. Assign timeslots to final timetable entries
            var slotLookup = _timeSlots.GroupBy(s => (s.Day, s.Period))
                .ToDictionary(g => g.Key, g => g.First());

            // Slots are keyed by (Day, Period), keeping the first when several share a key. Each
            // lesson becomes exactly one entry, so the timetable has one entry per lesson.
            foreach (var lesson in allLessons)
            {
                // A miss happens when the supplied slots lack that day and period, or when the
                // lesson has no valid period. The fallback takes its times from the matching
                // DailySlots entry, or a fixed pair of times when the period lies outside that
                // list, for example -1.
                if (!slotLookup.TryGetValue((lesson.AssignedDay, lesson.AssignedPeriod), out var slot))
                {
                    // Fallback assignment using school time slots
                    DailySlotInfo dailySlot = (lesson.AssignedPeriod >= 1 && lesson.AssignedPeriod <= SchoolTimeSlots.DailySlots.Count)
                        ? SchoolTimeSlots.DailySlots[lesson.AssignedPeriod - 1]
                        : new DailySlotInfo("2:30", "3:15");

                    // The fallback id day*7+period equals the id the generated grid gives when
                    // there are seven daily slots, so DetectConflicts, which groups by TimeSlotId,
                    // still matches lessons on the same day and period. Example: day 2, period 4
                    // gives 18.
                    slot = new TimeSlot
                    {
                        Id = (lesson.AssignedDay * 7) + lesson.AssignedPeriod,
                        Day = lesson.AssignedDay,
                        Period = lesson.AssignedPeriod,
                        StartTime = dailySlot.Start,
                        EndTime = dailySlot.End
                    };
                }

                // Also written back onto the lesson, although only the entry is returned.
                lesson.TimeSlotId = slot.Id;

                var entry = new TimetableEntry
                {
                    TeacherId = lesson.TeacherId,
                    SubjectId = lesson.SubjectId,
                    ClassSectionId = lesson.ClassSectionId,
                    TimeSlotId = slot.Id,
                    AcademicYear = academicYear,
                    TeacherCode = lesson.TeacherCode,
                    TeacherName = lesson.TeacherName,
                    SubjectName = lesson.SubjectName,
                    SubjectShortName = lesson.SubjectShortName,
                    ClassSectionName = lesson.ClassSectionName,
                    Day = lesson.AssignedDay,
                    Period = lesson.AssignedPeriod,
                    StartTime = slot.StartTime,
                    EndTime = slot.EndTime
                };

                _timetable.Add(entry);
            }

            result.Timetable = _timetable;
            // Equals the lesson count, so it matches TotalExpectedPeriods; classes short of 35 are
            // reported by DetectConflicts instead.
            result.TotalScheduledPeriods = _timetable.Count;

            // 6. Calculate Credit Hours
            result.CreditHours = CalculateCreditHours();

            // 7. Check for remaining conflicts
            DetectConflicts(result);

            stopwatch.Stop();
            result.ExecutionTimeMs = stopwatch.ElapsedMilliseconds;
            // Success needs both a period assignment free of teacher clashes and an empty
            // Conflicts list; Warnings never affect it.
            result.Success = assignmentSuccessful && !result.Conflicts.Any();

            return result;
        }

        #region Core Generation Logic

        /// <summary>
        /// Builds 35 lessons per class from the grade's subject requirements.
        /// </summary>
        private List<LessonRequirement> BuildAllLessonRequirements(GenerationResult result)
        {
            // Builds each class's lessons separately but shares teacherHours across all classes,
            // so teachers chosen early push later choices toward less loaded colleagues. Classes
            // are processed in list order and the result keeps that order. That order decides
            // which lesson later stages pick when they take the first or last of a group.
            var lessons = new List<LessonRequirement>();

            // Teacher weekly tracking
            var teacherHours = _teachers.GroupBy(t => t.Id)
                .ToDictionary(g => g.Key, g => 0);

            foreach (var section in _classSections)
            {
                // Get base subjects and constraints for this grade
                var subjectConstraints = GetSubjectRequirementsForGrade(section.Grade);

                // One teacher is chosen per class and subject and receives all of that subject's
                // periods, so a subject is never split between teachers here.
                foreach (var (subject, neededPeriods) in subjectConstraints)
                {
                    // Find best-qualified teacher with available capacity
                    var teacher = SelectTeacherForClassAndSubject(section, subject, teacherHours, neededPeriods);
                    if (teacher == null)
                    {
                        result.Warnings.Add($"No available teacher found for Class {section.Name}, Subject {subject.Name}. Using fallback.");
                        // Fallback: assign to first available teacher without load restriction
                        teacher = _teachers.OrderBy(t => teacherHours.GetValueOrDefault(t.Id, 0)).FirstOrDefault() ?? _teachers.First();
                    }

                    // Each needed period becomes its own lesson and adds one to the teacher's
                    // running load, which the next selection compares against MaxCreditHours.
                    for (int i = 0; i < neededPeriods; i++)
                    {
                        lessons.Add(new LessonRequirement
                        {
                            ClassSectionId = section.Id,
                            ClassSectionName = section.Name,
                            Grade = section.Grade,
                            SubjectId = subject.Id,
                            SubjectName = subject.Name,
                            SubjectShortName = string.IsNullOrEmpty(subject.ShortName) ? subject.Name : subject.ShortName,
                            TeacherId = teacher.Id,
                            TeacherCode = teacher.TeacherCode,
                            TeacherName = teacher.Name
                        });
                        teacherHours[teacher.Id] = teacherHours.GetValueOrDefault(teacher.Id, 0) + 1;
                    }
                }

                // Ensure exactly 35 lessons per class
                var classLessons = lessons.Where(l => l.ClassSectionId == section.Id).ToList();
                // Trims a class above 35 by removing the last lesson of whichever subject
                // currently has the most lessons; ties go to the subject whose lessons appear
                // first. Example: 37 lessons where subjects A and B both have 6 and A comes first.
                // The first pass drops an A lesson, leaving A at 5, and the second pass drops a B
                // lesson.
                while (classLessons.Count > 35)
                {
                    // Remove excess lessons from highest count subjects
                    var excess = classLessons.GroupBy(l => l.SubjectId).OrderByDescending(g => g.Count()).First().Last();
                    lessons.Remove(excess);
                    classLessons.Remove(excess);
                    // The teacher's running load drops to match, never below zero.
                    teacherHours[excess.TeacherId] = Math.Max(0, teacherHours.GetValueOrDefault(excess.TeacherId, 1) - 1);
                }

                // Pads a short class to exactly 35 with lessons of the first subject in _subjects,
                // whether or not it applies to the grade. With no subjects at all, the class stays
                // short and DetectConflicts reports it as incomplete.
                while (classLessons.Count < 35 && _subjects.Any())
                {
                    // Fill missing lessons with the first subject
                    var filler = _subjects.First();
                    // Each filler lesson's teacher is chosen separately with neededPeriods 1, so
                    // fillers for one class may go to different teachers as loads change.
                    var teacher = SelectTeacherForClassAndSubject(section, filler, teacherHours) ?? _teachers.First();

                    var fillerLesson = new LessonRequirement
                    {
                        ClassSectionId = section.Id,
                        ClassSectionName = section.Name,
                        Grade = section.Grade,
                        SubjectId = filler.Id,
                        SubjectName = filler.Name,
                        SubjectShortName = string.IsNullOrEmpty(filler.ShortName) ? filler.Name : filler.ShortName,
                        TeacherId = teacher.Id,
                        TeacherCode = teacher.TeacherCode,
                        TeacherName = teacher.Name
                    };
                    lessons.Add(fillerLesson);
                    classLessons.Add(fillerLesson);
                    teacherHours[teacher.Id] = teacherHours.GetValueOrDefault(teacher.Id, 0) + 1;
                }
            }

            return lessons;
        }

        /// <summary>
        /// Lists each subject that applies to the grade, together with its weekly period count;
        /// subjects with a zero or negative count for the grade are left out.
        /// </summary>
        private List<(Subject Subject, int NeededPeriods)> GetSubjectRequirementsForGrade(int grade)
        {
            var list = new List<(Subject Subject, int NeededPeriods)>();
            var applicableSubjects = _subjects.Where(s => s.IsApplicableToGrade(grade)).ToList();

            foreach (var sub in applicableSubjects)
            {
                int periods = sub.GetPeriodsForGrade(grade);
                if (periods > 0)
                {
                    list.Add((sub, periods));
                }
            }

            // Safeguard
            if (!list.Any() && _subjects.Any())
            {
                // When nothing applies, the first subject takes all 35 periods so the class is
                // still fully populated.
                list.Add((_subjects.First(), 35));
            }

            return list;
        }

        /// <summary>
        /// Picks a teacher through six tiers of decreasing strictness and returns the first match.
        /// neededPeriods is the whole block about to be added, so capacity means load +
        /// neededPeriods &lt;= limit. Example: load 28, need 6, MaxCreditHours 32 fails tiers 2 to
        /// 4 because 34 &gt; 32. It passes tier 5, whose cap is max(35, 32) = 35.
        /// </summary>
        private Teacher? SelectTeacherForClassAndSubject(ClassSection section, Subject subject, Dictionary<int, int> currentLoads, int neededPeriods = 1)
        {
            // 1. Match assigned class AND subject
            var teacher = _teachers.FirstOrDefault(t =>
                t.SubjectClassMap != null &&
                t.SubjectClassMap.TryGetValue(subject.Id, out var classes) &&
                classes.Any(c => string.Equals(c, section.Name, StringComparison.OrdinalIgnoreCase)));

            // Tier 1 takes the first teacher in list order whose SubjectClassMap names this class
            // for this subject, ignoring current load entirely.
            if (teacher != null) return teacher;

            // 2. Subject match with assigned class and within load limits
            teacher = _teachers
                .Where(t => t.SubjectIds.Contains(subject.Id) &&
                            t.AssignedClasses.Any(c => string.Equals(c, section.Name, StringComparison.OrdinalIgnoreCase)) &&
                            (currentLoads.GetValueOrDefault(t.Id, 0) + neededPeriods <= t.MaxCreditHours))
                .OrderBy(t => currentLoads.GetValueOrDefault(t.Id, 0))
                .FirstOrDefault();

            // Tiers 2 to 5 order candidates by current load, so the least loaded wins, and ties go
            // to the earlier teacher because OrderBy is stable. Tier 2 needs the class in
            // AssignedClasses; tier 3 also accepts teachers with no AssignedClasses at all.
            if (teacher != null) return teacher;

            // 3. Subject match with empty or matching assigned classes within load limits
            teacher = _teachers
                .Where(t => t.SubjectIds.Contains(subject.Id) &&
                            (!t.AssignedClasses.Any() || t.AssignedClasses.Any(c => string.Equals(c, section.Name, StringComparison.OrdinalIgnoreCase))) &&
                            (currentLoads.GetValueOrDefault(t.Id, 0) + neededPeriods <= t.MaxCreditHours))
                .OrderBy(t => currentLoads.GetValueOrDefault(t.Id, 0))
                .FirstOrDefault();

            // Tier 4 drops the class requirement and keeps only the subject and MaxCreditHours.
            if (teacher != null) return teacher;

            // 4. Subject match within load limits
            teacher = _teachers
                .Where(t => t.SubjectIds.Contains(subject.Id) && (currentLoads.GetValueOrDefault(t.Id, 0) + neededPeriods <= t.MaxCreditHours))
                .OrderBy(t => currentLoads.GetValueOrDefault(t.Id, 0))
                .FirstOrDefault();

            // Tier 5 lets a subject teacher go past MaxCreditHours up to a full 35-period week; a
            // teacher whose MaxCreditHours is above 35 keeps that higher limit.
            if (teacher != null) return teacher;

            // 5. Allow up to max(35, MaxCreditHours) if needed to avoid unassigned slots
            teacher = _teachers
                .Where(t => t.SubjectIds.Contains(subject.Id) && (currentLoads.GetValueOrDefault(t.Id, 0) + neededPeriods <= Math.Max(35, t.MaxCreditHours)))
                .OrderBy(t => currentLoads.GetValueOrDefault(t.Id, 0))
                .FirstOrDefault();

            // Tier 6 ignores both subject and load, so it can return a teacher who does not teach
            // the subject; it returns null only when there are no teachers.
            if (teacher != null) return teacher;

            // 6. Absolute least loaded fallback
            return _teachers
                .OrderBy(t => currentLoads.GetValueOrDefault(t.Id, 0))
                .FirstOrDefault();
        }

        /// <summary>
        /// Gives every lesson an AssignedDay, one class at a time. No class day is ever given more
        /// than seven lessons, so a class with 35 lessons ends with exactly seven per day. Within a
        /// class, subjects go from most to fewest periods and each follows a spread pattern.
        /// teacherDayLoads is shared across classes, so a teacher's earlier classes steer later
        /// ones away from that teacher's busy days. The targets are at most 6 lessons per teacher
        /// per day (7 as a second choice) and one lesson of a subject per day (two when it has 6 or
        /// more a week).
        /// </summary>
        private void DistributeLessonsAcrossDays(List<LessonRequirement> allLessons)
        {
            // Teacher-Day load tracker: key = (TeacherId, Day), value = teacher period count on that day
            var teacherDayLoads = new Dictionary<(int TeacherId, int Day), int>();
            // Every (teacher, day) key starts at 0, so the swap code below can apply ++ and -- to
            // keys directly.
            foreach (var t in _teachers)
            {
                for (int d = 0; d < 5; d++)
                {
                    teacherDayLoads[(t.Id, d)] = 0;
                }
            }

            // Pre-computed distribution patterns:
            // 2-day: C(5,2)=10 combinations
            var patterns2 = new[] {
                new[] {0,2}, new[] {1,3}, new[] {2,4}, new[] {0,3}, new[] {1,4},
                new[] {0,4}, new[] {1,2}, new[] {2,3}, new[] {3,4}, new[] {0,1}
            };
            // 3-day: C(5,3)=10 combinations
            var patterns3 = new[] {
                new[] {0,2,4}, new[] {1,3,0}, new[] {2,4,1}, new[] {3,0,2}, new[] {4,1,3},
                new[] {0,1,3}, new[] {1,2,4}, new[] {0,3,4}, new[] {0,1,2}, new[] {2,3,4}
            };

            var sections = _classSections.ToList();
            // The pattern tables hold sets of day indices. Offsetting by the class index i and the
            // subject's rank patternIdx selects different rows, so classes and subjects do not all
            // load the same days.
            for (int i = 0; i < sections.Count; i++)
            {
                var section = sections[i];
                var classLessons = allLessons.Where(l => l.ClassSectionId == section.Id).ToList();

                // Target weekly day capacities
                var daySlotsRemaining = new int[] { 7, 7, 7, 7, 7 };
                // Counts this class's lessons per (subject, day) as they are placed;
                // daySlotsRemaining above starts every day at seven free periods for this class
                // alone.
                var classSubjDayCount = new Dictionary<(int SubjectId, int Day), int>();

                // Group lessons by subject and sort descending by period count
                var subjectGroups = classLessons.GroupBy(l => l.SubjectId)
                    .OrderByDescending(g => g.Count()).ToList();

                // patternIdx is the subject's position in this class's order; it shifts the
                // pattern choice so subjects with equal period counts do not land on the same
                // days.
                int patternIdx = 0;
                foreach (var group in subjectGroups)
                {
                    var subjLessons = group.ToList();
                    int periods = subjLessons.Count;
                    int subjId = group.Key;

                    List<int> patternDays;
                    if (periods == 6)
                    {
                        // 6 = 5 + 1: one day gets a double period
                        int baseDay = (i * 2 + patternIdx) % 5;
                        // Every day once, plus a second lesson on baseDay. Example: class index 1
                        // with its first subject (patternIdx 0) gives baseDay 2, so day 2 gets the
                        // double, within the limit of two for 6-period subjects.
                        patternDays = new List<int> { 0, 1, 2, 3, 4, baseDay };
                    }
                    else if (periods == 5)
                    {
                        // 5 = one period on each day
                        patternDays = new List<int> { 0, 1, 2, 3, 4 };
                    }
                    else if (periods == 4)
                    {
                        // 4 = 4 + 0: 4 unique days, skip one day
                        int skipDay = (i + patternIdx) % 5;
                        // Example: class index 3 with patternIdx 1 gives skipDay 4, so the lessons
                        // go to days 0 to 3.
                        patternDays = Enumerable.Range(0, 5).Where(d => d != skipDay).ToList();
                    }
                    else if (periods == 3)
                    {
                        // Example: class index 0 with patternIdx 2 selects row 6, which is days 1,
                        // 2 and 4.
                        patternDays = patterns3[(i + patternIdx * 3) % patterns3.Length].ToList();
                    }
                    else if (periods == 2)
                    {
                        // Example: class index 1 with patternIdx 1 selects row 3, which is days 0
                        // and 3.
                        patternDays = patterns2[(i + patternIdx * 2) % patterns2.Length].ToList();
                    }
                    else
                    {
                        // 1 period or fallback
                        patternDays = new List<int> { (i + patternIdx) % 5 };
                    }
                    patternIdx++;

                    // Assign days using pattern
                    for (int pIdx = 0; pIdx < periods; pIdx++)
                    {
                        var lesson = subjLessons[pIdx];
                        // Subjects with more than six periods get a one-day pattern, so each later
                        // lesson aims at day pIdx % 5; the eighth lesson (pIdx 7) targets day 2.
                        int targetDay = pIdx < patternDays.Count ? patternDays[pIdx] : pIdx % 5;
                        int assignedDay = -1;

                        // The daily limit depends only on the class's weekly total for the
                        // subject: 6 or more allows two a day, fewer allows one.
                        int maxDailyForSubj = (periods >= 6) ? 2 : 1;

                        // Check if target day allows this class group and teacher load on this day
                        int currentClassSubjDayCount = classSubjDayCount.GetValueOrDefault((subjId, targetDay), 0);
                        // The pattern's day is kept only if three tests pass: the class still has
                        // a free period there, the teacher has fewer than 6 lessons there, and the
                        // subject is under its daily limit.
                        if (daySlotsRemaining[targetDay] > 0 &&
                            teacherDayLoads.GetValueOrDefault((lesson.TeacherId, targetDay), 0) < 6 &&
                            currentClassSubjDayCount < maxDailyForSubj)
                        {
                            assignedDay = targetDay;
                        }
                        else
                        {
                            // Fallback: Find a valid day for this teacher
                            var validDays = Enumerable.Range(0, 5)
                                .Where(d => daySlotsRemaining[d] > 0 && teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0) < 6 && classSubjDayCount.GetValueOrDefault((subjId, d), 0) < maxDailyForSubj)
                                .OrderBy(d => teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0))
                                .ToList();

                            // Among days passing the same three tests, the day where the teacher
                            // has the fewest lessons wins, with ties going to the lower day index.
                            if (validDays.Any())
                            {
                                assignedDay = validDays.First();
                            }
                            else
                            {
                                // The second choice relaxes only the teacher limit, from 6 to 7
                                // lessons a day.
                                var anyValidDays = Enumerable.Range(0, 5)
                                    .Where(d => daySlotsRemaining[d] > 0 && teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0) < 7 && classSubjDayCount.GetValueOrDefault((subjId, d), 0) < maxDailyForSubj)
                                    .OrderBy(d => teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0))
                                    .ToList();

                                if (anyValidDays.Any())
                                {
                                    assignedDay = anyValidDays.First();
                                }
                                else
                                {
                                    // Progressive repair: free a slot by moving another subject's lesson
                                    // 1. Days where this subject is still below its daily limit
                                    var occupiedDays = Enumerable.Range(0, 5)
                                        .Where(d => classSubjDayCount.GetValueOrDefault((subjId, d), 0) < maxDailyForSubj)
                                        .OrderBy(d => teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0))
                                        .ToList();
                                    // openDays is never empty here. The class has at most 35
                                    // lessons for 35 slots, so while a lesson is still unplaced
                                    // some day has a free period.
                                    var openDays = Enumerable.Range(0, 5)
                                        .Where(d => daySlotsRemaining[d] > 0)
                                        .ToList();

                                    // 2. Move a donor lesson from such a day to a day with free capacity
                                    bool swapSuccessful = false;
                                    // Tries days where this subject may still go, starting with
                                    // the teacher's least busy. It frees a period there by moving
                                    // an already placed lesson of another subject to a day with
                                    // room. The moved lesson's subject must stay within its daily
                                    // limit there, and its teacher must stay under 7 lessons.
                                    foreach (var tDay in occupiedDays)
                                    {
                                        var classLessonsOnTDay = classLessons.Where(l => l.AssignedDay == tDay && l.SubjectId != subjId).ToList();
                                        foreach (var donor in classLessonsOnTDay)
                                        {
                                            int donorMaxDaily = classLessons.Count(x => x.SubjectId == donor.SubjectId) >= 6 ? 2 : 1;

                                            foreach (var oDay in openDays)
                                            {
                                                if (classLessons.Count(x => x.AssignedDay == oDay && x.SubjectId == donor.SubjectId) < donorMaxDaily &&
                                                    teacherDayLoads.GetValueOrDefault((donor.TeacherId, oDay), 0) < 7)
                                                {
                                                    // Swap donor from tDay to oDay
                                                    donor.AssignedDay = oDay;
                                                    // The counters are kept in step with AssignedDay.
                                                    // tDay gets a period back here and loses it again
                                                    // when the current lesson is placed below, so its
                                                    // count is unchanged, while oDay loses one.
                                                    daySlotsRemaining[oDay]--;
                                                    daySlotsRemaining[tDay]++;
                                                    teacherDayLoads[(donor.TeacherId, tDay)]--;
                                                    teacherDayLoads[(donor.TeacherId, oDay)]++;
                                                    classSubjDayCount[(donor.SubjectId, tDay)]--;
                                                    classSubjDayCount[(donor.SubjectId, oDay)] = classSubjDayCount.GetValueOrDefault((donor.SubjectId, oDay), 0) + 1;
                                                    assignedDay = tDay;
                                                    swapSuccessful = true;
                                                    break;
                                                }
                                            }
                                            if (swapSuccessful) break;
                                        }
                                        if (swapSuccessful) break;
                                    }

                                    // The last resort takes the open day where this subject has
                                    // the fewest lessons, then where the teacher has the fewest.
                                    // This can break the subject's daily limit or the teacher's
                                    // 6-lesson target.
                                    if (!swapSuccessful)
                                    {
                                        // Last resort: least loaded open day
                                        assignedDay = openDays
                                            .OrderBy(d => classSubjDayCount.GetValueOrDefault((subjId, d), 0))
                                            .ThenBy(d => teacherDayLoads.GetValueOrDefault((lesson.TeacherId, d), 0))
                                            .FirstOrDefault();
                                    }
                                }
                            }
                        }

                        // Every path above ends with a day from 0 to 4. The three counters are
                        // updated together so the lessons placed after this one see the placement.
                        lesson.AssignedDay = assignedDay;
                        daySlotsRemaining[assignedDay]--;
                        teacherDayLoads[(lesson.TeacherId, assignedDay)] = teacherDayLoads.GetValueOrDefault((lesson.TeacherId, assignedDay), 0) + 1;
                        classSubjDayCount[(subjId, assignedDay)] = classSubjDayCount.GetValueOrDefault((subjId, assignedDay), 0) + 1;
                    }
                }
            }

            // Final teacher day load validation and balancing
            BalanceOverloadedTeacherDays(allLessons, teacherDayLoads);
        }

        /// <summary>
        /// Repairs teacher days with more than 6 lessons by exchanging days between two lessons of
        /// the same class, which keeps every class's per-day count unchanged. Each round makes at
        /// most one exchange. Rounds stop when no teacher day exceeds 6, when no exchange is
        /// possible, or after 200 rounds.
        /// </summary>
        private void BalanceOverloadedTeacherDays(List<LessonRequirement> allLessons, Dictionary<(int TeacherId, int Day), int> teacherDayLoads)
        {
            // The per-class lists are built once but hold the same lesson objects as allLessons,
            // so day changes show up in both.
            var classGroups = allLessons.GroupBy(l => l.ClassSectionId).ToDictionary(g => g.Key, g => g.ToList());

            for (int iter = 0; iter < 200; iter++)
            {
                var overloadedTeacherDays = teacherDayLoads.Where(kvp => kvp.Value > 6).ToList();
                if (!overloadedTeacherDays.Any()) break;

                bool swapped = false;
                foreach (var kvp in overloadedTeacherDays)
                {
                    int overTeacherId = kvp.Key.TeacherId;
                    int overDay = kvp.Key.Day;

                    // Only days where this teacher has fewer than 6 lessons are targets, least
                    // loaded first, so moving one lesson there cannot push that day above 6.
                    var underloadedDays = Enumerable.Range(0, 5)
                        .Where(d => teacherDayLoads.GetValueOrDefault((overTeacherId, d), 0) < 6)
                        .OrderBy(d => teacherDayLoads.GetValueOrDefault((overTeacherId, d), 0))
                        .ToList();

                    if (!underloadedDays.Any())
                        continue;

                    var fromLessons = allLessons.Where(l => l.TeacherId == overTeacherId && l.AssignedDay == overDay).ToList();
                    foreach (var l1 in fromLessons)
                    {
                        var classLessons = classGroups[l1.ClassSectionId];
                        foreach (var targetDay in underloadedDays)
                        {
                            // The partner must be taught by someone else; exchanging two of the
                            // overloaded teacher's own lessons would not change that teacher's
                            // load.
                            var targetLessons = classLessons.Where(l => l.AssignedDay == targetDay && l.TeacherId != overTeacherId).ToList();
                            foreach (var l2 in targetLessons)
                            {
                                // The partner's teacher must have fewer than 6 lessons on the
                                // overloaded day, so taking one more leaves them at 6 at most.
                                if (teacherDayLoads.GetValueOrDefault((l2.TeacherId, overDay), 0) < 6)
                                {
                                    int overDailyLimit = classLessons.Count(l => l.SubjectId == l1.SubjectId) >= 6 ? 2 : 1;
                                    int targetDailyLimit = classLessons.Count(l => l.SubjectId == l2.SubjectId) >= 6 ? 2 : 1;

                                    // Both counts leave out the two lessons being exchanged, so
                                    // each side checks its subject's count as it would be after
                                    // the swap against that subject's daily limit.
                                    int subjCountAtTarget = classLessons.Count(l => l.AssignedDay == targetDay && l.SubjectId == l1.SubjectId && l != l1 && l != l2);
                                    int subjCountAtOver = classLessons.Count(l => l.AssignedDay == overDay && l.SubjectId == l2.SubjectId && l != l1 && l != l2);

                                    if (subjCountAtTarget < overDailyLimit && subjCountAtOver < targetDailyLimit)
                                    {
                                        l1.AssignedDay = targetDay;
                                        l2.AssignedDay = overDay;
                                        teacherDayLoads[(overTeacherId, overDay)]--;
                                        teacherDayLoads[(overTeacherId, targetDay)]++;
                                        teacherDayLoads[(l2.TeacherId, targetDay)]--;
                                        teacherDayLoads[(l2.TeacherId, overDay)]++;
                                        swapped = true;
                                        break;
                                    }
                                }
                            }
                            if (swapped) break;
                        }
                        if (swapped) break;
                    }
                    if (swapped) break;
                }
                if (!swapped) break;
            }
        }

        /// <summary>
        /// Runs after day distribution and moves any lesson beyond its subject's daily limit to
        /// another day. It does this by exchanging days with a lesson of a different subject in the
        /// same class, so each class keeps the same number of lessons per day. No counters are
        /// kept; every count is recomputed from AssignedDay.
        /// </summary>
        private void EnforceDailySubjectLimits(List<LessonRequirement> allLessons)
        {
            // For each class, group by day and subject to ensure no subject is excessively scheduled
            foreach (var (classId, classLessons) in allLessons.GroupBy(l => l.ClassSectionId).ToDictionary(g => g.Key, g => g.ToList()))
            {
                // The subject groups are snapshots, but the lessons inside them are live objects,
                // so a move made for one subject is visible when the next subject is checked.
                foreach (var subjGroup in classLessons.GroupBy(l => l.SubjectId).ToList())
                {
                    int weeklyClassTotalForSubj = subjGroup.Count();
                    // Same rule as distribution: a weekly total of 6 or more allows 2 per day,
                    // anything less allows 1.
                    int maxDaily = (weeklyClassTotalForSubj >= 6) ? 2 : 1;

                    for (int day = 0; day < 5; day++)
                    {
                        var dayCount = classLessons.Where(l => l.AssignedDay == day && l.SubjectId == subjGroup.Key).ToList();
                        // dayCount is a snapshot that shrinks by one per attempt, so the loop runs
                        // at most once per excess lesson. Example: three lessons of a 4-period
                        // subject on one day allow two attempts.
                        while (dayCount.Count > maxDaily)
                        {
                            // Move excess lesson of this subject to another day
                            var excessLesson = dayCount.Last();
                            dayCount.Remove(excessLesson);

                            // Candidate days where this subject is still below its daily limit
                            var candidateDays = Enumerable.Range(0, 5)
                                .Where(d => d != day && classLessons.Count(l => l.AssignedDay == d && l.SubjectId == subjGroup.Key) < maxDaily)
                                .OrderBy(d => allLessons.Count(l => l.TeacherId == excessLesson.TeacherId && l.AssignedDay == d))
                                .ToList();

                            bool swapped = false;
                            // Candidate days already have this subject below its limit and are
                            // ordered so the excess lesson's teacher gets their least busy day
                            // first. A partner qualifies if its own subject is below its limit on
                            // the source day and neither teacher already has 7 or more lessons on
                            // the day they move into.
                            foreach (var tDay in candidateDays)
                            {
                                var partnersOnTDay = classLessons.Where(l => l.AssignedDay == tDay && l.SubjectId != subjGroup.Key).ToList();
                                foreach (var partner in partnersOnTDay)
                                {
                                    int pWeeklyTotal = classLessons.Count(l => l.SubjectId == partner.SubjectId);
                                    int pMaxDaily = (pWeeklyTotal >= 6) ? 2 : 1;
                                    // Check if partner has fewer than pMaxDaily periods on this day
                                    if (classLessons.Count(l => l.AssignedDay == day && l.SubjectId == partner.SubjectId) < pMaxDaily)
                                    {
                                        // Check teacher load limit (<= 6)
                                        int excessTeacherLoadAtTargetDay = allLessons.Count(l => l.TeacherId == excessLesson.TeacherId && l.AssignedDay == tDay);
                                        int partnerTeacherLoadAtCurrentDay = allLessons.Count(l => l.TeacherId == partner.TeacherId && l.AssignedDay == day);

                                        if (excessTeacherLoadAtTargetDay < 7 && partnerTeacherLoadAtCurrentDay < 7)
                                        {
                                            excessLesson.AssignedDay = tDay;
                                            partner.AssignedDay = day;
                                            swapped = true;
                                            break;
                                        }
                                    }
                                }
                                if (swapped) break;
                            }

                            if (!swapped)
                            {
                                // Fallback: swap with the first valid partner regardless of teacher loads
                                foreach (var tDay in candidateDays)
                                {
                                    // The fallback drops the teacher checks and takes the first
                                    // lesson on a candidate day whose subject still has room on
                                    // the source day.
                                    var partner = classLessons.FirstOrDefault(l =>
                                        l.AssignedDay == tDay && l.SubjectId != subjGroup.Key &&
                                        classLessons.Count(x => x.AssignedDay == day && x.SubjectId == l.SubjectId) <
                                            (classLessons.Count(x => x.SubjectId == l.SubjectId) >= 6 ? 2 : 1));

                                    if (partner != null)
                                    {
                                        excessLesson.AssignedDay = tDay;
                                        partner.AssignedDay = day;
                                        swapped = true;
                                        break;
                                    }
                                }
                                // After the fallback, work on this day ends whether or not a
                                // partner was found, so any further excess on that day stays where
                                // it is.
                                break;
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Min-Conflicts Constraint Period Assignment

        /// <summary>
        /// Orders periods 1 to 7 within each day once days are fixed. Each day first gets an
        /// initial pattern, a min-conflicts search and a repair pass. Then all days are rechecked,
        /// stubborn clashes are moved between days, and same-subject neighbours are split. Returns
        /// true when no teacher has two lessons at the same day and period; back-to-back subjects
        /// do not affect the result.
        /// </summary>
        private bool AssignPeriodsConflictFree(List<LessonRequirement> allLessons, GenerationResult result)
        {
            // One Random serves all days in turn, so a change in how one day is solved changes the
            // random numbers every later day receives.
            var rand = new Random(100); // Fixed seed for deterministic reproducibility

            // Assign periods day-by-day to perfectly balance computation
            for (int day = 0; day < 5; day++)
            {
                var dayLessons = allLessons.Where(l => l.AssignedDay == day).ToList();

                // 1. Initial arrangement per class:
                // Subjects with 2+ lessons on the day are placed at separated period pairs
                // (P1, P5), (P2, P6), (P3, P7), (P1, P4), (P2, P5); the rest fill the remaining periods.
                var classGroupsForPattern = dayLessons.GroupBy(l => l.ClassSectionId).ToList();
                foreach (var section in classGroupsForPattern)
                {
                    var classLessonsList = section.ToList();
                    var subjGroups = classLessonsList.GroupBy(l => l.SubjectId)
                        .OrderByDescending(g => g.Count())
                        .ToList();

                    // Pair indices are 0-based, so (0, 4) means periods 1 and 5, and every class
                    // starts again at the first pair. pairIdx advances for each multi-lesson
                    // subject even when its pair is taken. Example: subjects A, B, C and D each
                    // have two lessons. They get periods 1/5, 2/6 and 3/7, but D's pair (0, 3)
                    // needs period 1, which is already used, so D's lessons go to leftovers.
                    var periodPairs = new[] { (0, 4), (1, 5), (2, 6), (0, 3), (1, 4) };
                    int pairIdx = 0;
                    var usedPeriods = new LessonRequirement[7];
                    var leftovers = new List<LessonRequirement>();

                    foreach (var sg in subjGroups)
                    {
                        var lessonsOfSubj = sg.ToList();
                        // Subjects arrive largest first, and a subject takes a pair only when both
                        // of its periods are still free.
                        if (lessonsOfSubj.Count >= 2 && pairIdx < periodPairs.Length)
                        {
                            int p1Idx = periodPairs[pairIdx].Item1;
                            int p2Idx = periodPairs[pairIdx].Item2;
                            pairIdx++;
                            if (usedPeriods[p1Idx] == null && usedPeriods[p2Idx] == null)
                            {
                                usedPeriods[p1Idx] = lessonsOfSubj[0];
                                usedPeriods[p2Idx] = lessonsOfSubj[1];
                                // Any additional instances of this subject go to leftovers
                                for (int i = 2; i < lessonsOfSubj.Count; i++)
                                {
                                    leftovers.Add(lessonsOfSubj[i]);
                                }
                            }
                            else
                            {
                                leftovers.AddRange(lessonsOfSubj);
                            }
                        }
                        else
                        {
                            leftovers.AddRange(lessonsOfSubj);
                        }
                    }

                    // Fill remaining period indices in order using leftover lessons
                    int leftoverIdx = 0;
                    // Leftovers fill free periods from the lowest upward, in leftover order; a
                    // class with fewer than seven lessons that day leaves its highest-numbered
                    // free periods empty.
                    for (int i = 0; i < 7; i++)
                    {
                        if (usedPeriods[i] == null && leftoverIdx < leftovers.Count)
                        {
                            usedPeriods[i] = leftovers[leftoverIdx++];
                        }
                    }

                    // Set temporal AssignedPeriod indices (1..7)
                    for (int i = 0; i < 7; i++)
                    {
                        // Teachers are not checked here; clashes with other classes are left to
                        // the search that follows.
                        if (usedPeriods[i] != null)
                        {
                            usedPeriods[i].AssignedPeriod = i + 1;
                        }
                    }
                }

                // 2. Resolve teacher conflicts using min-conflicts local search
                if (!ResolveDayConflictsMinConflicts(dayLessons, rand, maxIterations: 500) ||
                    CountDayConflicts(dayLessons) > 0)
                {
                    // Repair runs when teacher clashes survive the search; back-to-back subjects
                    // alone do not trigger it.
                    EliminateRemainingConflicts(dayLessons);
                }
            }

            // Second pass over all days
            for (int day = 0; day < 5; day++)
            {
                // A second sweep gives any day that still has teacher clashes another bounded run
                // of the repair pass.
                var dayLessons = allLessons.Where(l => l.AssignedDay == day).ToList();
                if (CountDayConflicts(dayLessons) > 0)
                {
                    EliminateRemainingConflicts(dayLessons);
                }
            }

            // Final global verification & inter-day swap pass for stubborn conflicts (e.g. 2 lessons both locked at same slot)
            if (CountAllConflicts(allLessons) > 0)
            {
                // Clashes that survive per-day repair are tackled by exchanging lessons between
                // days, which changes which lessons share a day.
                ResolveStubbornConflictsWithInterDaySwaps(allLessons);
            }

            // Structural pass: Separate any residual consecutive same-subject periods
            SeparateConsecutiveSameSubjectPeriods(allLessons);

            // The final check follows the separation pass, whose swaps avoid new clashes with the
            // teacher's lessons in other classes.
            return CountAllConflicts(allLessons) == 0;
        }

        private int CountAllConflicts(List<LessonRequirement> allLessons)
        {
            // Counts extra bookings across the whole week: a teacher with three lessons at the
            // same day and period adds 2.
            return allLessons.GroupBy(l => (l.TeacherId, l.AssignedDay, l.AssignedPeriod))
                .Where(g => g.Count() > 1)
                .Sum(g => g.Count() - 1);
        }

        /// <summary>
        /// Runs up to 20 rounds, each making at most one exchange. A lesson from a clashing group
        /// moves to another day by trading days with a same-class lesson taught by someone else,
        /// which keeps the class's lesson count per day. Both affected days are then re-solved.
        /// Rounds stop early when no clashes remain or no exchange is found.
        /// </summary>
        private void ResolveStubbornConflictsWithInterDaySwaps(List<LessonRequirement> allLessons)
        {
            // A separate fixed seed, so this pass is reproducible regardless of how many numbers
            // the earlier search used.
            var rand = new Random(42);
            for (int iter = 0; iter < 20; iter++)
            {
                var conflicts = allLessons.GroupBy(l => (l.TeacherId, l.AssignedDay, l.AssignedPeriod))
                    .Where(g => g.Count() > 1).ToList();

                if (!conflicts.Any())
                    break;

                bool anySwapped = false;
                foreach (var conflictGroup in conflicts)
                {
                    int teacherId = conflictGroup.Key.TeacherId;
                    int conflictDay = conflictGroup.Key.AssignedDay;

                    foreach (var conflictLesson in conflictGroup.Skip(1)) // Pick one lesson to move to another day
                    {
                        var classLessons = allLessons.Where(l => l.ClassSectionId == conflictLesson.ClassSectionId).ToList();
                        // Other days are tried in order of how few lessons the clashing teacher
                        // has there, with ties going to the lower day index.
                        var candidateDays = Enumerable.Range(0, 5)
                            .Where(d => d != conflictDay)
                            .OrderBy(d => allLessons.Count(l => l.TeacherId == teacherId && l.AssignedDay == d))
                            .ToList();

                        foreach (var targetDay in candidateDays)
                        {
                            var targetClassLessons = classLessons.Where(l => l.AssignedDay == targetDay && l.TeacherId != teacherId).ToList();
                            foreach (var partner in targetClassLessons)
                            {
                                int pTeacherId = partner.TeacherId;
                                // The partner moves to the clash day, so its teacher must have
                                // fewer than 6 lessons there.
                                if (allLessons.Count(l => l.TeacherId == pTeacherId && l.AssignedDay == conflictDay) < 6)
                                {
                                    int subjMax = classLessons.Count(l => l.SubjectId == conflictLesson.SubjectId) >= 6 ? 2 : 1;
                                    int partnerSubjMax = classLessons.Count(l => l.SubjectId == partner.SubjectId) >= 6 ? 2 : 1;

                                    // Both counts leave out the two lessons, so each subject's
                                    // daily limit is checked as it would be after the exchange.
                                    int conflictLessonCountOnTargetDay = classLessons.Count(l => l.AssignedDay == targetDay && l.SubjectId == conflictLesson.SubjectId && l != conflictLesson && l != partner);
                                    int partnerCountOnConflictDay = classLessons.Count(l => l.AssignedDay == conflictDay && l.SubjectId == partner.SubjectId && l != conflictLesson && l != partner);

                                    if (conflictLessonCountOnTargetDay < subjMax && partnerCountOnConflictDay < partnerSubjMax)
                                    {
                                        // Swap targets
                                        conflictLesson.AssignedDay = targetDay;
                                        // Both lessons keep their AssignedPeriod; the day solvers
                                        // below then rearrange periods on both days.
                                        partner.AssignedDay = conflictDay;

                                        // Run quick local solver for both days
                                        var day1Lessons = allLessons.Where(l => l.AssignedDay == conflictDay).ToList();
                                        // The re-solve continues this method's rand sequence, so
                                        // each later exchange's re-solve draws different numbers.
                                        ResolveDayConflictsMinConflicts(day1Lessons, rand, maxIterations: 500);
                                        if (CountDayConflicts(day1Lessons) > 0)
                                        {
                                            EliminateRemainingConflicts(day1Lessons);
                                        }

                                        var day2Lessons = allLessons.Where(l => l.AssignedDay == targetDay).ToList();
                                        ResolveDayConflictsMinConflicts(day2Lessons, rand, maxIterations: 500);
                                        if (CountDayConflicts(day2Lessons) > 0)
                                        {
                                            EliminateRemainingConflicts(day2Lessons);
                                        }

                                        anySwapped = true;
                                        break;
                                    }
                                }
                            }
                            if (anySwapped) break;
                        }
                        if (anySwapped) break;
                    }
                    if (anySwapped) break;
                }

                if (!anySwapped)
                    break;
            }
        }

        /// <summary>
        /// Splits back-to-back lessons of the same subject within a class and day, treating a gap
        /// of 0 or 1 period as adjacent. For each such pair it first tries moving the later lesson,
        /// then the earlier one, by trading periods with another lesson of the class. If both fail,
        /// it falls back to a full backtracking reorder of that class's day. Runs up to 10 sweeps
        /// over all days and stops after a sweep with no change.
        /// </summary>
        private void SeparateConsecutiveSameSubjectPeriods(List<LessonRequirement> allLessons)
        {
            for (int iter = 0; iter < 10; iter++)
            {
                bool anyChanged = false;
                for (int day = 0; day < 5; day++)
                {
                    var dayLessons = allLessons.Where(l => l.AssignedDay == day).ToList();
                    var classGroupsForSeparation = dayLessons.GroupBy(l => l.ClassSectionId).ToDictionary(g => g.Key, g => g.ToList());

                    foreach (var (classId, classLessons) in classGroupsForSeparation)
                    {
                        foreach (var subjGroup in classLessons.GroupBy(l => l.SubjectId).Where(g => g.Count() > 1).ToList())
                        {
                            // The sort is taken once per subject, so after a swap the remaining
                            // pairs are checked against the old order; anything left over is
                            // picked up by a later sweep.
                            var lessonsOfSubj = subjGroup.OrderBy(l => l.AssignedPeriod).ToList();
                            for (int i = 0; i < lessonsOfSubj.Count - 1; i++)
                            {
                                var l1 = lessonsOfSubj[i];
                                var l2 = lessonsOfSubj[i + 1];

                                if (Math.Abs(l1.AssignedPeriod - l2.AssignedPeriod) <= 1)
                                {
                                    // l2 is consecutive to l1 (or they are the same period)
                                    bool swapped = false;

                                    // Try swapping l2 with any other lesson in the same class/day
                                    var others = classLessons.Where(l => l != l1 && l != l2).OrderByDescending(l => Math.Min(Math.Abs(l.AssignedPeriod - l1.AssignedPeriod), Math.Abs(l.AssignedPeriod - l2.AssignedPeriod))).ToList();

                                    // Candidates farthest from both lessons of the pair are tried
                                    // first.
                                    foreach (var candidate in others)
                                    {
                                        int targetPeriod = candidate.AssignedPeriod;
                                        int originalL2Period = l2.AssignedPeriod;

                                        // Check if distance between l1 and targetPeriod is >= 2 for l2
                                        if (Math.Abs(targetPeriod - l1.AssignedPeriod) >= 2)
                                        {
                                            // Check teacher conflicts at the swapped periods
                                            bool teacher2ConflictAtTarget = dayLessons.Any(x => x.TeacherId == l2.TeacherId && x.AssignedPeriod == targetPeriod && x.ClassSectionId != classId);
                                            // A swap is allowed only if three things hold: l2
                                            // lands at least 2 periods from l1, neither teacher
                                            // already teaches another class at the period they
                                            // move into, and the candidate does not end up next to
                                            // another lesson of its own subject. Example: l1 at 3,
                                            // l2 at 4 and a candidate at 7 pass the distance test
                                            // (7 - 3 = 4) if both teachers are free.
                                            bool candidateTeacherConflictAtOriginal = dayLessons.Any(x => x.TeacherId == candidate.TeacherId && x.AssignedPeriod == originalL2Period && x.ClassSectionId != classId);

                                            // Check if new period for candidate is now adjacent to another instance of candidate's subject
                                            bool candidateAdjacencyConflict = classLessons.Any(x => x != candidate && x.SubjectId == candidate.SubjectId && Math.Abs(x.AssignedPeriod - originalL2Period) <= 1);

                                            if (!teacher2ConflictAtTarget && !candidateTeacherConflictAtOriginal && !candidateAdjacencyConflict)
                                            {
                                                l2.AssignedPeriod = targetPeriod;
                                                candidate.AssignedPeriod = originalL2Period;
                                                swapped = true;
                                                anyChanged = true;
                                                break;
                                            }
                                        }
                                    }

                                    // The mirror attempt moves l1 instead and measures the
                                    // distance from l2.
                                    if (!swapped)
                                    {
                                        // Try swapping l1 with candidate
                                        foreach (var candidate in others)
                                        {
                                            int targetPeriod = candidate.AssignedPeriod;
                                            int originalL1Period = l1.AssignedPeriod;

                                            if (Math.Abs(targetPeriod - l2.AssignedPeriod) >= 2)
                                            {
                                                bool teacher1ConflictAtTarget = dayLessons.Any(x => x.TeacherId == l1.TeacherId && x.AssignedPeriod == targetPeriod && x.ClassSectionId != classId);
                                                bool candidateTeacherConflictAtOriginal = dayLessons.Any(x => x.TeacherId == candidate.TeacherId && x.AssignedPeriod == originalL1Period && x.ClassSectionId != classId);
                                                bool candidateAdjacencyConflict = classLessons.Any(x => x != candidate && x.SubjectId == candidate.SubjectId && Math.Abs(x.AssignedPeriod - originalL1Period) <= 1);

                                                if (!teacher1ConflictAtTarget && !candidateTeacherConflictAtOriginal && !candidateAdjacencyConflict)
                                                {
                                                    l1.AssignedPeriod = targetPeriod;
                                                    candidate.AssignedPeriod = originalL1Period;
                                                    swapped = true;
                                                    anyChanged = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }

                                    // If simple swaps failed, try full backtracking permutation for this class-day
                                    if (!swapped && BacktrackPermuteClass(classLessons, dayLessons, classId))
                                    {
                                        // A successful reorder changes every period in the class,
                                        // so the remaining pairs of this subject are skipped and
                                        // left for the next sweep.
                                        anyChanged = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }
                if (!anyChanged)
                    break;
            }
        }

        /// <summary>
        /// Backtracking search to find a valid permutation of periods (1..7) for a class in a day,
        /// ensuring no teacher conflicts and no consecutive periods for the same subject.
        /// </summary>
        private bool BacktrackPermuteClass(List<LessonRequirement> classLessons, List<LessonRequirement> dayLessons, int classId)
        {
            // Lessons of the most frequent subject are placed first because they have the tightest
            // spacing rule.
            var lessons = classLessons.OrderByDescending(l => classLessons.Count(x => x.SubjectId == l.SubjectId)).ToList();
            var originalPeriods = lessons.Select(l => l.AssignedPeriod).ToList();
            // Each lesson's allowed periods exclude those where its teacher already teaches
            // another class that day. These stay valid during the search because only this class's
            // periods change.
            var validPeriods = new List<int>[lessons.Count];

            for (int i = 0; i < lessons.Count; i++)
            {
                var l = lessons[i];
                validPeriods[i] = Enumerable.Range(1, 7)
                    .Where(p => !dayLessons.Any(x => x.TeacherId == l.TeacherId && x.AssignedPeriod == p && x.ClassSectionId != classId))
                    .ToList();
            }

            // Index 0 is unused, so periods 1 to 7 index the array directly. Because periods must
            // be distinct, a class with more than seven lessons that day has no solution and the
            // search returns false.
            var usedPeriods = new bool[8]; // Periods 1..7
            var assigned = new int[lessons.Count];

            // Depth-first search over at most 7! = 5040 complete orderings for seven lessons, so
            // it stays bounded even when it fails.
            bool BacktrackStep(int idx)
            {
                if (idx == lessons.Count)
                {
                    return true;
                }

                var l = lessons[idx];
                foreach (var p in validPeriods[idx])
                {
                    if (!usedPeriods[p])
                    {
                        bool consConflict = false;
                        for (int prev = 0; prev < idx; prev++)
                        {
                            // A period within 1 of an earlier-placed lesson of the same subject is
                            // rejected, so lessons of one subject end up at least two periods
                            // apart.
                            if (lessons[prev].SubjectId == l.SubjectId && Math.Abs(assigned[prev] - p) <= 1)
                            {
                                consConflict = true;
                                break;
                            }
                        }

                        if (!consConflict)
                        {
                            usedPeriods[p] = true;
                            assigned[idx] = p;
                            if (BacktrackStep(idx + 1))
                            {
                                return true;
                            }
                            // Freeing the period on backtrack lets sibling branches use it;
                            // assigned[idx] needs no reset because it is overwritten before being
                            // read again.
                            usedPeriods[p] = false;
                        }
                    }
                }
                return false;
            }

            if (BacktrackStep(0))
            {
                for (int i = 0; i < lessons.Count; i++)
                {
                    lessons[i].AssignedPeriod = assigned[i];
                }
                return true;
            }
            else
            {
                // Restore original temporal AssignedPeriod indices
                for (int i = 0; i < lessons.Count; i++)
                {
                    // On failure every period returns to its value before the call, so a failed
                    // search leaves the day unchanged.
                    lessons[i].AssignedPeriod = originalPeriods[i];
                }
                return false;
            }
        }

        /// <summary>
        /// Min-conflicts local search over one day. It only exchanges the periods of two lessons in
        /// the same class, so each class keeps its set of occupied periods except when a restart
        /// reshuffles them. Teacher clashes and back-to-back subjects are scored together, and the
        /// method returns true as soon as the score reaches 0. Otherwise, after 15 restarts of
        /// maxIterations steps each, it reports whether teacher clashes alone are gone.
        /// </summary>
        private bool ResolveDayConflictsMinConflicts(List<LessonRequirement> dayLessons, Random rand, int maxIterations)
        {
            // The class lists are built once from dayLessons and hold the same objects, so swaps
            // are seen through both.
            var classGroups = dayLessons.GroupBy(l => l.ClassSectionId).ToDictionary(g => g.Key, g => g.ToList());

            int currentDayConflicts = EvaluateDayConflictsScore(dayLessons);
            if (currentDayConflicts == 0) return true;

            const int restarts = 15;
            for (int restart = 0; restart < restarts; restart++)
            {
                // Random restart: shuffle all class periods
                if (restart > 0)
                {
                    foreach (var group in classGroups.Values)
                    {
                        // Restarts after the first give each class a random order of periods 1 to
                        // 7, and a class with fewer than seven lessons may end up with different
                        // empty periods. Restart 0 keeps the arrangement it was given.
                        var periods = Enumerable.Range(1, 7).OrderBy(_ => rand.Next()).ToList();
                        for (int i = 0; i < group.Count && i < 7; i++)
                        {
                            group[i].AssignedPeriod = periods[i];
                        }
                    }
                    currentDayConflicts = EvaluateDayConflictsScore(dayLessons);
                    if (currentDayConflicts == 0) return true;
                }

                // Each step picks a random lesson from the conflicting set, tries swapping it with
                // every other lesson of its class, and keeps the swap that lowers the score most.
                for (int iter = 0; iter < maxIterations; iter++)
                {
                    var conflictingLessons = GetConflictingLessons(dayLessons);
                    if (!conflictingLessons.Any())
                        return true;

                    var lessonA = conflictingLessons[rand.Next(conflictingLessons.Count)];
                    var classLessons = classGroups[lessonA.ClassSectionId];

                    LessonRequirement? bestPartner = null;
                    int bestNewScore = currentDayConflicts;

                    foreach (var lessonB in classLessons)
                    {
                        if (lessonB == lessonA) continue;

                        int originalPeriodA = lessonA.AssignedPeriod;
                        int originalPeriodB = lessonB.AssignedPeriod;

                        lessonA.AssignedPeriod = originalPeriodB;
                        lessonB.AssignedPeriod = originalPeriodA;

                        int swappedDayConflicts = EvaluateDayConflictsScore(dayLessons);

                        // Each trial swap is undone before the next one, so every candidate is
                        // measured against the same current arrangement.
                        lessonA.AssignedPeriod = originalPeriodA;
                        lessonB.AssignedPeriod = originalPeriodB;

                        if (swappedDayConflicts < bestNewScore)
                        {
                            bestNewScore = swappedDayConflicts;
                            bestPartner = lessonB;
                        }
                    }

                    // Only strictly better swaps are recorded. When there is no improvement, a
                    // random swap within the class is made instead, even if it raises the score,
                    // to escape a local minimum.
                    if (bestPartner != null && bestNewScore <= currentDayConflicts)
                    {
                        int periodA = lessonA.AssignedPeriod;
                        int periodB = bestPartner.AssignedPeriod;

                        lessonA.AssignedPeriod = periodB;
                        bestPartner.AssignedPeriod = periodA;

                        currentDayConflicts = bestNewScore;
                        if (currentDayConflicts == 0)
                            return true;
                    }
                    else
                    {
                        // Random swap perturbation within class to escape local minimum
                        var randomClassLesson = classLessons[rand.Next(classLessons.Count)];
                        // The random partner can be lessonA itself, in which case nothing changes.
                        int pA = lessonA.AssignedPeriod;
                        int pB = randomClassLesson.AssignedPeriod;

                        lessonA.AssignedPeriod = pB;
                        randomClassLesson.AssignedPeriod = pA;

                        currentDayConflicts = EvaluateDayConflictsScore(dayLessons);
                        if (currentDayConflicts == 0) return true;
                    }
                }
            }

            // Reached only when no restart hit score 0; back-to-back subjects may still remain
            // even when this returns true.
            return CountDayConflicts(dayLessons) == 0;
        }

        private int EvaluateDayConflictsScore(List<LessonRequirement> dayLessons)
        {
            int teacherConflicts = CountDayConflicts(dayLessons);
            int consecutiveSameSubject = CountDayConsecutiveSameSubjectViolations(dayLessons);
            // Teacher clashes weigh 1000, so reducing clashes outweighs any change in adjacency
            // short of 1000 pairs. Example: 1 clash and 3 back-to-back pairs score 1003. A swap
            // that removes the clash but adds two pairs scores 5 and is preferred.
            return (teacherConflicts * 1000) + consecutiveSameSubject;
        }

        /// <summary>
        /// For each class, counts neighbouring same-subject lessons, in period order, whose periods
        /// differ by 0 or 1. Example: one subject at periods 2, 3 and 5 gives one violation.
        /// </summary>
        private int CountDayConsecutiveSameSubjectViolations(List<LessonRequirement> dayLessons)
        {
            int violations = 0;
            var classGroups = dayLessons.GroupBy(l => l.ClassSectionId).ToList();
            foreach (var classGroup in classGroups)
            {
                // Count consecutive same-subject pairs within the same class
                var subjGroups = classGroup.GroupBy(l => l.SubjectId).Where(g => g.Count() > 1);
                foreach (var sg in subjGroups)
                {
                    var periods = sg.Select(l => l.AssignedPeriod).OrderBy(p => p).ToList();
                    for (int i = 0; i < periods.Count - 1; i++)
                    {
                        if ((periods[i + 1] - periods[i]) <= 1)
                        {
                            violations++;
                        }
                    }
                }
            }
            return violations;
        }

        /// <summary>
        /// Counts surplus lessons per teacher and period within the day: three lessons of one
        /// teacher at period 4 add 2.
        /// </summary>
        private int CountDayConflicts(List<LessonRequirement> dayLessons)
        {
            return dayLessons.GroupBy(l => (l.TeacherId, l.AssignedPeriod))
                .Where(g => g.Count() > 1)
                .Sum(g => g.Count() - 1);
        }

        /// <summary>
        /// Returns the lessons the search should try to move: every lesson in a teacher clash if
        /// there are any, otherwise the lessons in back-to-back same-subject pairs.
        /// </summary>
        private List<LessonRequirement> GetConflictingLessons(List<LessonRequirement> dayLessons)
        {
            // Teacher double-bookings
            var conflicts = dayLessons.GroupBy(l => (l.TeacherId, l.AssignedPeriod))
                .Where(g => g.Count() > 1)
                .SelectMany(g => g)
                .ToList();

            if (conflicts.Any())
                return conflicts;

            // Consecutive same-subject violations
            var classConflicts = new List<LessonRequirement>();
            foreach (var classGroup in dayLessons.GroupBy(l => l.ClassSectionId))
            {
                foreach (var subjGroup in classGroup.GroupBy(l => l.SubjectId).Where(g => g.Count() > 1))
                {
                    var items = subjGroup.OrderBy(l => l.AssignedPeriod).ToList();
                    for (int i = 0; i < items.Count - 1; i++)
                    {
                        // A lesson in the middle of a run, such as period 3 among 2, 3 and 4, is
                        // added twice and so is twice as likely to be picked at random.
                        if ((items[i + 1].AssignedPeriod - items[i].AssignedPeriod) <= 1)
                        {
                            classConflicts.Add(items[i]);
                            classConflicts.Add(items[i + 1]);
                        }
                    }
                }
            }
            return classConflicts;
        }

        /// <summary>
        /// Deterministic repair for teacher clashes on one day, running up to 50 rounds. Each round
        /// tries to move one surplus lesson of a clashing teacher into one of that teacher's free
        /// periods, first by a direct trade within the class and then by a Kempe chain. If neither
        /// works, it forces an in-class swap on a stuck lesson. It changes periods only, never
        /// days, and stops once no clash is left.
        /// </summary>
        private void EliminateRemainingConflicts(List<LessonRequirement> dayLessons)
        {
            var classGroups = dayLessons.GroupBy(l => l.ClassSectionId).ToDictionary(g => g.Key, g => g.ToList());
            for (int safety = 0; safety < 50; safety++)
            {
                var teacherConflictGroups = dayLessons.GroupBy(l => (l.TeacherId, l.AssignedPeriod))
                    .Where(g => g.Count() > 1).ToList();

                if (!teacherConflictGroups.Any())
                    break;

                bool anySwapped = false;
                foreach (var conflictGroup in teacherConflictGroups)
                {
                    int teacherId = conflictGroup.Key.TeacherId;
                    int conflictPeriod = conflictGroup.Key.AssignedPeriod;

                    // Find free periods for this teacher on this day
                    var freePeriods = Enumerable.Range(1, 7)
                        .Where(p => !dayLessons.Any(l => l.TeacherId == teacherId && l.AssignedPeriod == p)).ToList();

                    // A teacher with no free period that day gets no move here, which leads to the
                    // forced swap below when nothing else moved.
                    if (freePeriods.Any())
                    {
                        // The first lesson of each clash group stays put; the others are the ones
                        // moved.
                        foreach (var conflictLesson in conflictGroup.Skip(1))
                        {
                            var classLessons = classGroups[conflictLesson.ClassSectionId];
                            foreach (var targetPeriod in freePeriods)
                            {
                                // The trade needs the class to have a lesson at the free period;
                                // if that period is empty in the class, there is no partner here.
                                var partnerLesson = classLessons.FirstOrDefault(l => l.AssignedPeriod == targetPeriod);
                                if (partnerLesson != null)
                                {
                                    int partnerTeacherId = partnerLesson.TeacherId;
                                    // The partner moves to the clash period, so its teacher must
                                    // not already have another lesson there, ignoring the two
                                    // lessons being traded.
                                    if (!dayLessons.Any(l => l.TeacherId == partnerTeacherId && l.AssignedPeriod == conflictPeriod && l != conflictLesson && l != partnerLesson))
                                    {
                                        conflictLesson.AssignedPeriod = targetPeriod;
                                        partnerLesson.AssignedPeriod = conflictPeriod;
                                        anySwapped = true;
                                        break;
                                    }
                                }
                            }
                            if (anySwapped) break;

                            // Try Kempe chain swap
                            foreach (var freePeriod in freePeriods)
                            {
                                // When a direct trade would create a new clash, the chain moves
                                // several lessons across classes between the same two periods.
                                if (TryKempeChainSwap(dayLessons, classGroups, conflictLesson, conflictPeriod, freePeriod))
                                {
                                    anySwapped = true;
                                    break;
                                }
                            }
                            if (anySwapped) break;
                        }
                        if (anySwapped) break;
                    }
                }

                // The forced swap takes the last lesson of the first clash group and trades it
                // with whichever class lesson lowers the clash count most. If no trade lowers it,
                // it trades with the first class lesson at another period anyway, so a stuck
                // arrangement still changes. The loop ends if the class has no lesson at another
                // period.
                if (!anySwapped)
                {
                    // Break the lock: best in-class swap for the first conflicting lesson
                    var lockedLesson = teacherConflictGroups.First().Last();
                    var classLock = classGroups[lockedLesson.ClassSectionId];
                    int lockedPeriod = lockedLesson.AssignedPeriod;

                    int bestScore = CountDayConflicts(dayLessons);
                    LessonRequirement? bestPartner = null;
                    foreach (var l in classLock)
                    {
                        if (l.AssignedPeriod == lockedPeriod) continue;
                        int previousPeriod = l.AssignedPeriod;

                        lockedLesson.AssignedPeriod = previousPeriod;
                        l.AssignedPeriod = lockedPeriod;

                        int newScore = CountDayConflicts(dayLessons);

                        lockedLesson.AssignedPeriod = lockedPeriod;
                        l.AssignedPeriod = previousPeriod;

                        if (newScore < bestScore)
                        {
                            bestScore = newScore;
                            bestPartner = l;
                        }
                    }

                    if (bestPartner != null)
                    {
                        // Perform swap
                        lockedLesson.AssignedPeriod = bestPartner.AssignedPeriod;
                        bestPartner.AssignedPeriod = lockedPeriod;
                    }
                    else
                    {
                        // No improving swap: rotate with any other lesson of the class
                        var other = classLock.FirstOrDefault(l => l.AssignedPeriod != lockedPeriod);
                        if (other == null)
                            break;

                        lockedLesson.AssignedPeriod = other.AssignedPeriod;
                        other.AssignedPeriod = lockedPeriod;
                    }
                }
            }
        }

        /// <summary>
        /// Tries to move startLesson from period colorA to colorB through a chain of exchanges
        /// between those two periods. The lesson at colorB in startLesson's class goes to colorA.
        /// If that lesson's teacher already teaches another class at colorA, that other lesson must
        /// go to colorB, and its class's colorB lesson goes to colorA, and so on. The moves are
        /// applied only when the chain ends with no clash left to follow; otherwise nothing changes
        /// and false is returned.
        /// </summary>
        private bool TryKempeChainSwap(List<LessonRequirement> dayLessons, Dictionary<int, List<LessonRequirement>> classGroups,
            LessonRequirement startLesson, int colorA, int colorB)
        {
            var chain = new List<(LessonRequirement Lesson, int TargetColor)>();
            var currentLesson = startLesson;
            // colorB is a period where startLesson's teacher is free, so the first move adds no
            // clash for that teacher.
            int currentTargetColor = colorB;
            var visitedLessons = new HashSet<LessonRequirement>();

            while (currentLesson != null && !visitedLessons.Contains(currentLesson))
            {
                visitedLessons.Add(currentLesson);
                chain.Add((currentLesson, currentTargetColor));

                var classLessons = classGroups[currentLesson.ClassSectionId];
                // Each partner's teacher gives up colorB by moving to colorA, which is why the
                // next lesson to chase is that teacher's other lesson at colorA.
                var partnerInClass = classLessons.FirstOrDefault(l => l.AssignedPeriod == currentTargetColor && l != currentLesson);

                // With no class lesson at colorB there is nothing to exchange, and the attempt
                // returns false without changing anything.
                if (partnerInClass == null)
                    break;

                int nextTargetColor = (currentTargetColor == colorA) ? colorB : colorA;
                chain.Add((partnerInClass, nextTargetColor));
                visitedLessons.Add(partnerInClass);

                // visitedLessons stops the chain from revisiting a lesson, which also ends any
                // cycle.
                var nextLessonWithConflict = dayLessons.FirstOrDefault(l => l.TeacherId == partnerInClass.TeacherId &&
                    l.AssignedPeriod == nextTargetColor && l.ClassSectionId != partnerInClass.ClassSectionId && !visitedLessons.Contains(l));

                if (nextLessonWithConflict == null)
                {
                    // Resolve chain
                    foreach (var (lesson, targetColor) in chain)
                    {
                        lesson.AssignedPeriod = targetColor;
                    }
                    return true;
                }

                // The next chased lesson always moves to colorB, because currentTargetColor
                // toggles back from colorA.
                currentLesson = nextLessonWithConflict;
                currentTargetColor = (nextTargetColor == colorA) ? colorB : colorA;

                // Chains past 40 entries, about 20 steps, are abandoned, and all periods stay as
                // they were.
                if (chain.Count > 40)
                    break;
            }

            return false;
        }

        #endregion

        #region Credit Hour Calculation and Conflict Detection

        /// <summary>
        /// Produces per-teacher credit hour summaries and formulas.
        /// </summary>
        private Dictionary<int, CreditHourCalculation> CalculateCreditHours()
        {
            // Builds one summary per teacher from the finished entries. Teachers with no lessons
            // are included, with zero counts and the formula "0 Periods".
            var creditHours = new Dictionary<int, CreditHourCalculation>();

            foreach (var teacher in _teachers)
            {
                var teacherEntries = _timetable.Where(e => e.TeacherId == teacher.Id).ToList();
                int totalPeriods = teacherEntries.Count;

                // Group lessons by class to see how many sections taught, and how many hours each class-subject
                var classIds = teacherEntries.Select(e => e.ClassSectionId).Distinct().ToList();
                int numClasses = classIds.Count;
                // Integer average of periods per class, rounded down: 20 periods over 3 classes
                // gives 6.
                int hoursPerClass = numClasses > 0 ? totalPeriods / numClasses : 0;

                // Groups the teacher's (subject, class) blocks by subject and block size to form
                // count*size terms. Example: Mathematics for 5 periods in three classes plus
                // English for 6 in one class gives "3*5 + 1*6 = 21". Subject names do not appear
                // in the string, and terms follow first appearance in the timetable.
                var subjectPeriodCounts = teacherEntries.GroupBy(e => new { e.SubjectName, e.ClassSectionId })
                    .GroupBy(g => new { g.Key.SubjectName, Periods = g.Count() })
                    .Select(g => $"{g.Count()}*{g.Key.Periods}")
                    .ToList();

                string formulaStr = subjectPeriodCounts.Any()
                    ? $"{string.Join(" + ", subjectPeriodCounts)} = {totalPeriods}"
                    : $"{totalPeriods} Periods";

                // PreparationPeriods is what remains of a 35-period week, never below 0: 28
                // periods give 7, and 38 give 0.
                int remainingSlots = Math.Max(0, 35 - totalPeriods);

                creditHours[teacher.Id] = new CreditHourCalculation
                {
                    TeacherId = teacher.Id,
                    TeacherName = teacher.Name,
                    TeacherCode = teacher.TeacherCode,
                    NumberOfClasses = numClasses,
                    HoursPerClass = hoursPerClass,
                    TotalCreditHours = totalPeriods,
                    PreparationPeriods = remainingSlots,
                    Formula = formulaStr
                };
            }

            return creditHours;
        }

        /// <summary>
        /// Adds hard problems to Conflicts: a teacher or a class sharing a time slot, and classes
        /// with fewer than 35 entries. Adds soft problems to Warnings: a subject over its daily
        /// limit, and the same subject in neighbouring periods. It reads only _timetable and
        /// _classSections, so it reflects the entries exactly as built.
        /// </summary>
        private void DetectConflicts(GenerationResult result)
        {
            // Clashes are found by TimeSlotId, which assumes each (day, period) maps to one id.
            // One message is added per clashing group, however many lessons it holds.
            foreach (var entry in _timetable.GroupBy(e => (e.TeacherId, e.TimeSlotId)).Where(g => g.Count() > 1))
            {
                var first = entry.First();
                result.Conflicts.Add($"Teacher {first.TeacherName} ({first.TeacherCode}) is double-booked on {TimeSlot.GetDayName(first.Day)} Period {first.Period}");
            }

            foreach (var entry in _timetable.GroupBy(e => (e.ClassSectionId, e.TimeSlotId)).Where(g => g.Count() > 1))
            {
                var first = entry.First();
                result.Conflicts.Add($"Class {first.ClassSectionName} has multiple subjects on {TimeSlot.GetDayName(first.Day)} Period {first.Period}");
            }

            foreach (var section in _classSections)
            {
                // Only shortfalls are reported; a class with more than 35 entries gets no message
                // here.
                int totalPeriods = _timetable.Count(e => e.ClassSectionId == section.Id);
                if (totalPeriods < 35)
                {
                    result.Conflicts.Add($"Class {section.Name} has incomplete schedule: {totalPeriods}/35 periods scheduled.");
                }
            }

            foreach (var section in _classSections)
            {
                var classEntries = _timetable.Where(e => e.ClassSectionId == section.Id).ToList();
                var subjGroups = classEntries.GroupBy(e => (e.SubjectId, e.Day));
                foreach (var g in subjGroups)
                {
                    // Same rule as scheduling: 6 or more weekly periods allow 2 a day, fewer allow
                    // 1.
                    int weeklyClassTotalForSubj = classEntries.Count(x => x.SubjectId == g.Key.SubjectId);
                    int allowed = (weeklyClassTotalForSubj >= 6) ? 2 : 1;
                    if (g.Count() > allowed)
                    {
                        var first = g.First();
                        result.Warnings.Add($"Class {first.ClassSectionName} has {g.Count()} periods of {first.SubjectName} on {TimeSlot.GetDayName(first.Day)} (max recommended is 1).");
                    }
                }
            }

            foreach (var section in _classSections)
            {
                var classEntries = _timetable.Where(e => e.ClassSectionId == section.Id).ToList();
                for (int day = 0; day < 5; day++)
                {
                    // Neighbours are compared in sorted order rather than by period number, so the
                    // same subject at periods 3 and 5 with period 4 empty is also reported.
                    var sortedDay = classEntries.Where(e => e.Day == day).OrderBy(e => e.Period).ToList();
                    for (int i = 0; i < sortedDay.Count - 1; i++)
                    {
                        if (sortedDay[i].SubjectId == sortedDay[i + 1].SubjectId)
                        {
                            result.Warnings.Add($"Class {section.Name} has consecutive periods of {sortedDay[i].SubjectName} in Periods {sortedDay[i].Period} and {sortedDay[i + 1].Period} on {TimeSlot.GetDayName(day)}.");
                        }
                    }
                }
            }
        }

        #endregion
    }
}
