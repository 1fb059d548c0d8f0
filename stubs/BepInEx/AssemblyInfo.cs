// Stand-in for the BepInEx assembly: members are added as src/ calls them.
