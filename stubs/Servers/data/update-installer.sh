#!/bin/sh
# Inštalátor aktualizácie zo stand-inu: len zapíše, že bol spustený.
echo "eZdravieServer update installer ran at $(date)" >> "${TMPDIR:-/tmp}/ezs-update-installed.txt"
