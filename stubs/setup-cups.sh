#!/usr/bin/env bash
# Placeholder; the printing issue writes the CUPS set-up.
