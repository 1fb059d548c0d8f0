/*
 * State of the Votes tab and the Contracts tab that BuildVoteCards, DrawVotesTab, DrawContractsTab
 * and their helpers keep between frames: the pooled vote cards and options, the decided votes, the
 * pinned detail panels, and the contract rows and width-fit cache rebuilt per frame.
 */

using System.Collections.Generic;
using UnityEngine;

namespace RepoRPG;

internal sealed partial class RpgRuntime : MonoBehaviour
{
    // Vote cards shown this draw; _vPool and _vOptPool keep the objects so rebuilds reuse them.
    private readonly List<VCard> _vCards = new();
    private readonly List<VCard> _vPool = new();
    private readonly List<VOpt> _vOptPool = new();
    // The VoteSig the card list was built for; int.MinValue forces a rebuild.
    private int _vSig = int.MinValue;
    // Decided votes, oldest first (capped by NoteVoteResult), and the scratch list of the ones shown.
    private readonly List<VResult> _voteResults = new();
    private readonly List<VResult> _vShownResults = new();
    // The pinned vote detail: "", "card:id", "opt:card:index" or "res:index".
    private string _vtPin = "";

    // The pinned contract detail ("" none): a contract uid, "team", "chain:id" or "history".
    private string _ctPin = "";
    private readonly List<ContractState> _ctBoardList = new();
    // Fit cache: (text, font size * 2 + bold, floored width) -> the text cut to fit with "...".
    private readonly Dictionary<(string, int, int), string> _ctFit = new();
    private readonly List<ContractGiverDef> _ctGivers = new();
    // Middle column rows: (kind, payload), see DrawActiveColumn.
    private readonly List<(int, object)> _ctMidRows = new();
}
