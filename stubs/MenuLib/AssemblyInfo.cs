// Stand-in for the MenuLib assembly: members are added as src/ calls them.
