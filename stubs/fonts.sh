#!/bin/sh
# Stand-in for the Windows fonts folder: on Linux, .NET's SpecialFolder.Fonts is $HOME/.fonts.
# Links Debian's fonts there under the Windows file names that WindowsFontResolver looks for.
set -e
mkdir -p "$HOME/.fonts"
ln -sf /usr/share/fonts/truetype/liberation/LiberationSans-Regular.ttf "$HOME/.fonts/arial.ttf"
ln -sf /usr/share/fonts/truetype/wqy/wqy-zenhei.ttc "$HOME/.fonts/msyh.ttc"
