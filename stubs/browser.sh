#!/bin/sh
# Stand-in for a web browser, not a browser. Mono's Process.Start runs the file found at a
# URL's text taken as a path, so this script stands at http:/vendor.example/uninstall/thankyou.php
# under the current folder. It opens nothing: it records what it was called as in browser.log.
echo "$0" >> browser.log
