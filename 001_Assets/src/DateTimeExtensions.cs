using System;

public static class DateTimeExtensions
{
    public static string GetFormattedTimeAgo(this DateTime start)
    {
        TimeSpan ago = start.Subtract(DateTime.Now);

        double val = -1;
        string sing = "month";
        string plur = "months";
        
        // above a year, we check it has passed, and get years ago
        if (Math.Abs(ago.Days) >= 365)
        {
            val = start.GetYearsAgo();
            sing = "year";
            plur = "years";
        }
            // if its less than a year, but more than a month, we check how many months have passed
        // moth estimates 30.436875 days per month, but 30 as guestimatiion per month should do
        else if (Math.Abs(ago.Days) >= 30)
        {
            val = start.GetAvgMonthsAgo();
            sing = "month";
            plur = "months";
        }
            // less than a month but more then a week... more than 7.. we could use weeks
        else if (Math.Abs(ago.Days) >= 7)
        {
            val = start.GetWeeksAgo();
            sing = "week";
            plur = "weeks";
        }
            // even less than that.. 1 week... then we have to count days
        else if (Math.Abs(ago.Days) >= 1)
        {
            val = start.GetDaysAgo();
            sing = "day";
            plur = "days";
        }
            // ok its less than a day, may be hour or two hours, or few minutes... let find out in hours mate
else if (Math.Abs(ago.Hours) >= 1)
        {
            val = start.GetHoursAgo();
            sing = "hour";
            plur = "hours";
        }
            // ok... less than an hour... minutes...
        else
        {
            val = start.GetMinutesAgo();
            sing = "minute";
            plur = "minutes";
        }

        return $"{val} {(val == 1 ? sing : plur)} ago";
    }

    public static double GetYearsAgo(this DateTime start)
    {
        return Math.Abs(Math.Round((float)start.Subtract(DateTime.Now).Days / 365));
    }

    public static double GetAvgMonthsAgo(this DateTime start)
    {
        return Math.Abs(Math.Round(start.Subtract(DateTime.Now).Days / 30.436875));
    }

    public static double GetWeeksAgo(this DateTime start)
    {
        return Math.Abs(Math.Round((float)start.Subtract(DateTime.Now).Days / 7));
    }

    public static double GetDaysAgo(this DateTime start)
    {
        return Math.Abs(start.Subtract(DateTime.Now).Days);
    }

    public static double GetHoursAgo(this DateTime start)
    {
        return Math.Abs(start.Subtract(DateTime.Now).Hours);
    }

    public static double GetMinutesAgo(this DateTime start)
    {
        return Math.Abs(start.Subtract(DateTime.Now).Minutes);
    }
}
