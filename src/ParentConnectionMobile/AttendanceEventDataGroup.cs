/*
 * Turns an AttendanceEvents collection into titled groups of display rows for a grouped list. Each
 * AttendanceEventData computes its title, detail text and short attendance code once, in its
 * constructor. AttendanceEventDataGroups walks the source from its last index to its first. When
 * the source has periods, it starts a new group each time the date group from DateUtilities
 * changes. Otherwise every event goes into a single group with an empty title, and each row's
 * title carries its date. Groups and rows are built once and then exposed read-only through
 * IReadOnlyList.
 */
using System;
using System.Collections.Generic;
using Telranix.Grades;
using Xamarin.Forms;

namespace ParentConnectionMobile
{
    /// <summary>
    /// A list of groups built entirely in the constructor; HasPeriods records which of the two
    /// layouts was used.
    /// </summary>
    public class AttendanceEventDataGroups : IReadOnlyList<AttendanceEventDataGroup>
    {
        List<AttendanceEventDataGroup> p_items;
        bool p_hasPeriods;
        public bool HasPeriods
        {
            get { return p_hasPeriods; }
        }

        public AttendanceEventDataGroups(AttendanceEvents attendanceEvents)
        {
            p_items = new List<AttendanceEventDataGroup>();
            // With periods, rows are grouped by date and their titles omit the date; without
            // periods, one flat group holds rows whose titles include the date.
            p_hasPeriods = attendanceEvents.HasPeriods;

            if (p_hasPeriods)
                GroupByDate(attendanceEvents);
            else
            {
                var events = new List<AttendanceEventData>();
                // Walking from the last index down reverses the source order; a source A, B, C
                // yields rows C, B, A.
                for (int i = attendanceEvents.Count - 1; i >= 0; i--)
                {
                    events.Add(new AttendanceEventData(attendanceEvents[i], true));
                }
                p_items.Add(new AttendanceEventDataGroup("", events));
            }
        }

        /// <summary>
        /// Builds date groups in one backward pass and closes the current group whenever the date
        /// group string changes, so events merge only when they are adjacent in that order. A group
        /// title gets " - " plus the shared description when every event in the group had the same
        /// non-empty description. For example, two events in group G, both described as Excused,
        /// give the title "G - Excused"; if the second said Tardy, the title stays "G".
        /// </summary>
        void GroupByDate(AttendanceEvents attendanceEvents)
        {
            string dateGroup = "";
            bool combineReasons = false;
            string _currentReason = null;
            string groupTitle = null;
            List<AttendanceEventData> events = null;

            for (int i = attendanceEvents.Count - 1; i >= 0; i--)
            {
                AttendanceEvent a = attendanceEvents[i];

                //	Is this a new date?
                string group = DateUtilities.GetDateGroup(a.EventDate);
                // events is null only before the first event, so this branch opens the first group
                // as well as every later one.
                if (events == null || dateGroup != group)
                {
                    // Closes the previous group, appending its reason only if no event in that
                    // group differed from the first.
                    if (events != null)
                    {
                        if (combineReasons && !string.IsNullOrEmpty(_currentReason))
                            groupTitle += " - " + _currentReason;
                        p_items.Add(new AttendanceEventDataGroup(groupTitle, events));
                    }
                    // The first event of a new group sets the candidate reason; combining starts
                    // true and stays so until a description differs.
                    _currentReason = a.Description;
                    combineReasons = true;

                    events = new List<AttendanceEventData>();
                    groupTitle = group;
                    dateGroup = group;
                }
                //	We combine the event description into the group header only if all events in the date have the same reason.
                else if (a.Description != _currentReason)
                    combineReasons = false;

                events.Add(new AttendanceEventData(a, false));
            }
            // Flushes the last open group, which the loop never closes; an empty source leaves
            // events null, so no group is added.
            if (events != null)
            {
                if (combineReasons && !string.IsNullOrEmpty(_currentReason))
                    groupTitle += " - " + _currentReason;
                p_items.Add(new AttendanceEventDataGroup(groupTitle, events));
            }
        }

        public IEnumerator<AttendanceEventDataGroup> GetEnumerator()
        {
            return p_items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return p_items.GetEnumerator();
        }

        public AttendanceEventDataGroup this[int index]
        {
            get { return p_items[index]; }
        }

        public int Count
        {
            get { return p_items.Count; }
        }
    }
	/// <summary>
	/// A titled group of rows; it keeps the list reference it is given, and the indexer and Count
	/// read that list directly.
	/// </summary>
	public class AttendanceEventDataGroup : IReadOnlyList<AttendanceEventData>
	{
        string p_groupTitle;
        public string GroupTitle
        {
            get { return p_groupTitle; }
        }

        List<AttendanceEventData> p_events;

        public AttendanceEventDataGroup(string groupTitle, List<AttendanceEventData> events)
        {
            p_groupTitle = groupTitle;
            p_events = events;
        }

        public IEnumerator<AttendanceEventData> GetEnumerator()
        {
            return p_events.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return p_events.GetEnumerator();
        }

        public AttendanceEventData this[int index]
        {
            get { return p_events[index]; }
        }

        public int Count
        {
            get { return p_events.Count; }
        }
    }

    public class AttendanceEventData
    {
        string p_title;
        public string Title
        {
            get { return p_title; }
        }

        string p_detailText;
        public string DetailText
        {
            get { return p_detailText; }
        }

        bool p_detailTextVisible;
        public bool DetailTextVisible
        {
            get { return p_detailTextVisible; }
        }

        string p_attendanceCode;
        public string AttendanceCode
        {
            get { return p_attendanceCode; }
        }

        bool p_displayDate;
        public bool DisplayDate
        {
            get { return p_displayDate; }
        }

        AttendanceEvent p_attendanceEvent;
        public AttendanceEvent AttendanceEvent
        {
            get { return p_attendanceEvent; }
        }

        /// <summary>
        /// Title, detail, visibility and code are derived once here; the getters only return the
        /// stored values.
        /// </summary>
        public AttendanceEventData(AttendanceEvent attendanceEvent, bool displayDate)
        {
            p_attendanceEvent = attendanceEvent;
            p_displayDate = displayDate;
            p_title = GetEventTitle(attendanceEvent, displayDate);
            p_detailText = GetEventDetail(attendanceEvent);
            p_detailTextVisible = !string.IsNullOrEmpty(p_detailText);
            p_attendanceCode = GetAttendanceCode(attendanceEvent);
        }

        /// <summary>
        /// With displayDate the title is the short date, followed by " - Period X" when there is a
        /// period; without it, the title is "Period X", or "All Day" when Period is empty. For
        /// example, period 3 without the date gives "Period 3".
        /// </summary>
        string GetEventTitle(AttendanceEvent attendanceEvent, bool displayDate)
        {
            var sb = new System.Text.StringBuilder();

            if (displayDate)
            {
                sb.Append(attendanceEvent.EventDate.ToShortDateString());

                if (!string.IsNullOrEmpty(attendanceEvent.Period))
                {
                    sb.Append(" - Period ");
                    sb.Append(attendanceEvent.Period);
                }
            }
            else
            {
                if (string.IsNullOrEmpty(attendanceEvent.Period))
                    sb.Append("All Day");
                else
                {
                    sb.Append("Period ");
                    sb.Append(attendanceEvent.Period);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Joins the labelled fields line by line and skips empty ones; an event with none of them
        /// gives an empty string, which makes DetailTextVisible false.
        /// </summary>
        string GetEventDetail(AttendanceEvent attendanceEvent)
        {
            var sb = new System.Text.StringBuilder();
            AppendDetail("Description", attendanceEvent.Description, sb);
            AppendDetail("Course", attendanceEvent.Course, sb);
            // TeacherName is checked for null before its OriginalString is read.
            if (attendanceEvent.TeacherName != null)
                AppendDetail("Teacher", attendanceEvent.TeacherName.OriginalString, sb);

            return sb.ToString();
        }
        void AppendDetail(string title, string text, System.Text.StringBuilder detailText)
        {
            if (!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(text))
            {
                // A newline is placed only between entries, never before the first one.
                if (detailText.Length > 0)
                    detailText.Append(Environment.NewLine);
                detailText.Append(title);
                detailText.Append(": ");
                detailText.Append(text);
            }
        }

        /// <summary>
        /// Uses the event's own Code when it has one; otherwise infers a code from keywords in the
        /// lower-cased description, returning an empty string when nothing matches or the
        /// description is empty.
        /// </summary>
        string GetAttendanceCode(AttendanceEvent attendanceEvent)
        {
            string s = attendanceEvent.Code;
            if (string.IsNullOrEmpty(s))
            {
                s = "";
                if (!string.IsNullOrEmpty(attendanceEvent.Description))
                {
                    var l = attendanceEvent.Description.ToLower();
                    // "unexcuse" is tested before "excuse" because any text containing the first
                    // also contains the second. Examples: "Unexcused Tardy" gives TDY, "Excused
                    // Tardy" gives EXC, "Unexcused Absence" gives ABS, "Absent" gives ABS.
                    if (l.Contains("tardy"))
                    {
                        if (l.Contains("unexcuse"))
                            s = "TDY";
                        else if (l.Contains("excuse"))
                            s = "EXC";
                        else
                            s = "TDY";
                    }
                    else if (l.Contains("unexcuse"))
                        s = "ABS";
                    else if (l.Contains("excuse"))
                        s = "EXC";
                    else if (l.Contains("absen"))
                        s = "ABS";
                }
                return s;

            }
            else
                return s;

        }

    }
}
