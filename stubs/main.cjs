// Stand-in for the desktop app's main script, which is not rebuilt here.
