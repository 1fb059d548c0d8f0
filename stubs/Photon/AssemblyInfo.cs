// Stand-in for the Photon assembly: members are added as src/ calls them.
