#!/usr/bin/env python3
# Stand-in for asort.exe, the outside Windows sort program that WeightedPhraseTableBuilder (PhraseTable-Topic.cs) starts
# through Shell.Run. Install it as asort.exe (executable) where Shell.Run finds a program: the program's folder, the
# current directory or PATH. Called as
#     asort.exe -e <n> -o <output file> <input file>...
# it writes the lines of the input files to the output file in ordinal (UTF-16 code unit) order, as
# string.CompareOrdinal orders them. The -e value is not used.
import sys

args = sys.argv[1:]
out, inputs, i = None, [], 0
while i < len(args):
    if args[i] in ('-o', '-e'):
        if args[i] == '-o':
            out = args[i + 1]
        i += 2
    else:
        inputs.append(args[i])
        i += 1
lines = []
for name in inputs:
    with open(name, encoding='utf-8-sig', newline='') as f:
        lines += f.read().replace('\r\n', '\n').split('\n')
    if lines and lines[-1] == '':
        lines.pop()
lines.sort(key=lambda s: s.encode('utf-16-be'))
with open(out, 'w', encoding='utf-8', newline='') as f:
    f.writelines(s + '\n' for s in lines)
