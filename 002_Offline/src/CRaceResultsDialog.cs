/*
 * Fills a fixed four-row results table from a CRaceResults passed on open. Rows with an entry show
 * the driver name. The first row shows the leader's full time, and later rows show a signed gap to
 * the leader. Rows past the number of entries are hidden.
 */
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Engine;
using Engine.Gui;
using Engine.Input;
using Engine.Audio;
using Engine.Physics;
using Engine.Graphics;
using Engine.Games;
using Engine.Games.Racing;

namespace OffRoad
{
public class CRaceResultsDialog : CDialog
{

public CRaceResultsDialog(CLayerParams param)
    : base(param)
{
}

protected override void OnOpen(object param)
{
    base.OnOpen(null);

    // A null or other-typed parameter leaves the rows as they were.
    CRaceResults results = param as CRaceResults;

    if (null != results)
    {
        ShowResults(results);
    }
}

protected override void OnClose(bool closingAllLayers)
{
    base.OnClose(closingAllLayers);
}

private void ShowResults(CRaceResults results)
{
    // Entries past the fourth are never shown. Rows use windows named Pos, Name and Time followed
    // by the row number 1 to 4.
    const int resultsToShow = 4;
    TTime leaderRaceTime = new TTime();

    for (int resultIndex = 0; resultIndex < resultsToShow; ++resultIndex)
    {
        string posLabel = "Pos" + (resultIndex + 1).ToString();
        CLabel nameLabel = GetWindow("Name" + (resultIndex + 1).ToString()) as CLabel;
        CLabel timeLabel = GetWindow("Time" + (resultIndex + 1).ToString()) as CLabel;

        // Example: with two entries, rows 1 and 2 are shown and rows 3 and 4 are hidden.
        if (resultIndex < results.NumEntries)
        {
            CRaceResults.TEntry entry = results.GetEntry(resultIndex);
            HideWindow(posLabel, false);

            if (null != nameLabel)
            {
                HideWindow(nameLabel.Name, false);
                nameLabel.Text = new StringBuilder(entry.mDriverName);
            }

            if (null != timeLabel)
            {
                HideWindow(timeLabel.Name, false);

                // leaderRaceTime is set only in row 0, which always runs before the other rows.
                // For example, leader 90.0 s and second 92.5 s gives a second row showing the 2.5
                // s difference with its sign.
                if (0 == resultIndex)
                {
                    leaderRaceTime = entry.mRaceTime;
                    // The time is written into the label's existing Text builder instead of
                    // assigning a new one.
                    entry.mRaceTime.GetAsStopWatch(timeLabel.Text, 1);
                }
                else
                {
                    (entry.mRaceTime - leaderRaceTime).GetAsStopWatchSigned(timeLabel.Text, 0);
                }
            }
        }
        else
        {
            HideWindow(posLabel, true);

            if (null != nameLabel)
            {
                HideWindow(nameLabel.Name, true);
            }

            if (null != timeLabel)
            {
                HideWindow(timeLabel.Name, true);
            }
        }
    }
}

}
}
