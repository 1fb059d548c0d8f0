// Stand-in for the Game assembly: members are added as src/ calls them.
