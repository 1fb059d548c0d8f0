/*
 * Serializable save records for the research shop economy: per-run state holding featured and
 * proto items, visit fields that start at -1, and lists of pawn tickets and futures orders.
 */
using System;
using System.Collections.Generic;

namespace RepoRPG;

[Serializable]
public class ResearchEconSave
{
    public GearItem nextFeatured;
    public bool nextDiscount;
    public GearItem proto;
    public bool protoBought;
    public int freeLockVisit = -1;
    public List<PawnTicket> pawned = new();
    public List<FuturesOrder> futures = new();
    public int futuresVisit = -1;
}

[Serializable]
public class PawnTicket
{
    public string uid = "";
    public GearItem item = new();
    public int price;
    public int paid;
}

[Serializable]
public class FuturesOrder
{
    public int rarity;
    public int at;
    public int paid;
}
