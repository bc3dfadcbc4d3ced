#!/usr/bin/env python3
"""Recomputes the csproj's group of files that do not compile yet.

Builds everything but the repeated copies (-p:IncludeAll=true), puts every file with an error into
the group, then builds normally and adds the files that still fail, until the build passes.
Run from the repository root: python3 scripts/outlist.py
(--from-current starts from the list the csproj holds, and only adds to it.)
"""
import os, re, subprocess, sys

PROJ = 'src/SCM.WMS7.Service.csproj'
ERR = re.compile(r'^(?P<file>[^(\n]+?\.cs)\(\d+,\d+\): error CS\d+')
START = '<ItemGroup Label="NotCompilingYet" Condition="\'$(IncludeAll)\' != \'true\'">'


def build(include_all):
    cmd = ['dotnet', 'build', PROJ, '-nologo', '-clp:NoSummary', '-v:q']
    if include_all:
        cmd.append('-p:IncludeAll=true')
    out = subprocess.run(cmd, capture_output=True, text=True).stdout
    files = set()
    for line in out.splitlines():
        m = ERR.match(line.strip())
        if m:
            files.add(os.path.relpath(m['file'], 'src').replace('\\', '/'))
    ok = ' error ' not in out
    return files, ok, out

def partial_groups(srcdir):
    """Files that hold pieces of one partial type, by type: a piece that fails takes its type's other pieces out too."""
    import os as _os, re as _re
    nsr = _re.compile(r'^\s*namespace\s+([\w.]+)', _re.M)
    pr = _re.compile(r'\bpartial\s+(?:class|interface|struct|record)\s+(\w+)')
    groups = {}
    for root, _, fs in _os.walk(srcdir):
        if '/obj' in root or '/bin' in root:
            continue
        for f in fs:
            if not f.endswith('.cs'):
                continue
            p = _os.path.join(root, f)
            s = open(p, encoding='utf-8', errors='replace').read()
            ns = nsr.findall(s)
            for name in pr.findall(s):
                groups.setdefault((ns[0] if ns else '', name), set()).add(_os.path.relpath(p, srcdir).replace('\\', '/'))
    proj = open(_os.path.join(srcdir, 'SCM.WMS7.Service.csproj'), encoding='utf-8').read()
    i = proj.index('<ItemGroup Label="RepeatedCopies">')
    repeated = set(_re.findall(r'Remove="([^"]+)"', proj[i:proj.index('</ItemGroup>', i)]))
    if '<ItemGroup Label="CannotCompile">' in proj:
        # Pieces left out by themselves (README): they don't take their type's other pieces out.
        k = proj.index('<ItemGroup Label="CannotCompile">')
        repeated |= set(_re.findall(r'Remove="([^"]+)"', proj[k:proj.index('</ItemGroup>', k)]))
    groups = {k: g - repeated for k, g in groups.items()}
    by_file = {}
    for g in groups.values():
        for f in g:
            by_file.setdefault(f, set()).update(g)
    return by_file


def write(files):
    text = open(PROJ, encoding='utf-8').read()
    i = text.index(START) + len(START)
    j = text.index('</ItemGroup>', i)
    body = ''.join(f'\n    <Compile Remove="{f}" />' for f in sorted(files))
    open(PROJ, 'w', encoding='utf-8').write(text[:i] + body + '\n  ' + text[j:])


def current():
    text = open(PROJ, encoding='utf-8').read()
    i = text.index(START) + len(START)
    j = text.index('</ItemGroup>', i)
    return set(re.findall(r'Remove="([^"]+)"', text[i:j]))


def main():
    groups = partial_groups('src')
    if '--from-current' in sys.argv:
        out_list = current()
    else:
        files, ok, out = build(True)
        out_list = set(files)
    while True:
        write(out_list)
        files, ok, out = build(False)
        new = set(files)
        for f in files:
            new |= groups.get(f, set())
        new -= out_list
        print(f'{len(out_list)} out, {len(new)} more failing', flush=True)
        if ok:
            break
        if not new:
            sys.stdout.write(out[-4000:])
            sys.exit(1)
        out_list |= new


if __name__ == '__main__':
    main()
