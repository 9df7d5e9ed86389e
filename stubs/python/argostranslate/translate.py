"""Stand-in for argostranslate.translate: only translate, which the offline worker calls.

The result is computed from the input and the language pair, marked with both codes. Nothing is
really translated.
"""


def translate(q, from_code, to_code):
    return f"[{from_code}→{to_code}] {q}"
