// Stand-in for the UnityEngine assembly: members are added as src/ calls them.
