"""Stand-in for argostranslate, which is not served here: see translate.py."""
